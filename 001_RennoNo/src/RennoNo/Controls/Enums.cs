/*
 * Declares two HUD layout variants and three positions along a bar, in declared order.
 */
namespace RennoNo.Controls;

public enum HudVariant {
    Panel,
    Band,
}

public enum PlaceDansLaBarre {
    Gauche,
    Milieu,
    Droite,
}
