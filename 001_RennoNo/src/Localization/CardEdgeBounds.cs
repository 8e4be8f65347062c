using RennoNo.Effets;
using SkiaSharp;

namespace Localization;

/// <summary>
/// Les bornes d'un côté de la carte.
/// </summary>
public readonly record struct CardEdgeBounds(RennoNo.Effets.CoteDUneCarte Cote, SkiaSharp.SKRect Bornes)
{
	/// <summary>Le côté de la carte.</summary>
	public CoteDUneCarte Cote { get; init; } = Cote;

	/// <summary>Les bornes de ce côté.</summary>
	public SKRect Bornes { get; init; } = Bornes;
}
