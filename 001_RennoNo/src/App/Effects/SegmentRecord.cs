namespace App.Effects;

/// <summary>
/// Structure pour stocker les informations d'un côté.
/// </summary>
/// <param name="Racine">Position de départ du côté.</param>
/// <param name="Pointe">Position d'arrivée du côté.</param>
/// <param name="Y">Hauteur du côté.</param>
/// <param name="ADroite">Si le côté va vers la droite.</param>
/// <param name="Horizon">Si le côté est horizontal.</param>
/// <param name="Etoile">Point de référence du côté.</param>
public readonly record struct SegmentRecord(
    float Racine,
    float Pointe,
    float Y,
    bool ADroite,
    bool Horizon,
    SkiaSharp.SKPoint Etoile)
{
    /// <summary>
    /// Longueur du côté.
    /// Get value.
    /// </summary>
    public float Longueur => System.Math.Abs(Pointe - Racine);
}
