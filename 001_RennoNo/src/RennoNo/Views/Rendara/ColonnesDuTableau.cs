using Avalonia;

namespace RennoNo.Views.Rendara;

/// <summary>Colonnes du tableau d'accueil : rectangles des colonnes gauche et droite
/// et de leurs languettes, chacun avec sa visibilité.</summary>
public readonly record struct ColonnesDuTableau(
    Rect Gauche, bool GaucheMontree, Rect LanguetteGauche, bool LanguetteGaucheMontree,
    Rect Droite, bool DroiteMontree, Rect LanguetteDroite, bool LanguetteDroiteMontree);
