/*
 * Cursor shapes and pointer reasons; None is the default for RaisonDuPointeurDeWindows.
 */
namespace RennoNo.Curseurs;

public enum FormeDuCurseur {
    Fleche,
    Main,
    Texte,
    Interdit,
}

public enum RaisonDuPointeurDeWindows {
    None,
    ContrasteEleve,
    PointeurAgrandi,
    PointeurInverse,
    ChoixDuJoueur,
}
