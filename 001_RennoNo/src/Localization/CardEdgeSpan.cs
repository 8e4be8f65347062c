using RennoNo.Effets;
using SkiaSharp;

namespace Localization;

/// <summary>
/// L'étendue d'un côté de la carte.
/// </summary>
public readonly record struct CardEdgeSpan(RennoNo.Effets.CoteDUneCarte Cote, SkiaSharp.SKRect Bornes)
{
	/// <summary>Le côté de la carte.</summary>
	public RennoNo.Effets.CoteDUneCarte Cote { get; init; } = Cote;

	/// <summary>Les bornes de ce côté.</summary>
	public SKRect Bornes { get; init; } = Bornes;
}
