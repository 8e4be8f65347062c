using SkiaSharp;

namespace Localization;

/// <summary>
/// Les formes rangées sur un côté de la carte.
/// </summary>
public sealed record CardShapes(
	RennoNo.Effets.CoteDUneCarte Cote,
	SkiaSharp.SKRect Bornes,
	System.Collections.Generic.IReadOnlyList<SkiaSharp.SKRect> Formes)
{
	/// <summary>
	/// Le côté de la carte.
	/// </summary>
	public RennoNo.Effets.CoteDUneCarte Cote { get; init; } = Cote;

	/// <summary>
	/// Les bornes de la zone.
	/// </summary>
	public SkiaSharp.SKRect Bornes { get; init; } = Bornes;

	/// <summary>
	/// Les rectangles des formes.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKRect> Formes { get; init; } = Formes;
}
