namespace App.Effects;

/// <summary>
/// Structure pour stocker une polyligne de points.
/// </summary>
/// <param name="Points">Points de la polyligne.</param>
/// <param name="EnHaut">Si la polyligne est sur le côté haut.</param>
public sealed record PointPath(
    System.Collections.Generic.IReadOnlyList<SkiaSharp.SKPoint> Points,
    bool EnHaut)
{
    /// <summary>
    /// Point de départ de la polyligne.
    /// Get value.
    /// </summary>
    public SkiaSharp.SKPoint Depart => Points[0];

    /// <summary>
    /// Point d'arrivée de la polyligne.
    /// Get value.
    /// </summary>
    public SkiaSharp.SKPoint Arrivee => Points[^1];
}
