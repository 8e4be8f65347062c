using SkiaSharp;

namespace App.Effects;

public readonly record struct TitleLine(
    TitleLayout Disposition,
    TextMetrics Ligne,
    string Texte,
    string Pastille,
    SKRect PlaceDeLaPastille,
    // Cadre de la géométrie
    double CadreX,
    double CadreY,
    double CadreLargeur,
    double CadreHauteur,
    SKRect BandeDeLaPastille = default
)
{
    /// <summary>
    /// Vrai si le titre n'a pas de largeur.
    /// </summary>
    public bool Vide => Disposition.TitreLargeur <= 0d;
};
