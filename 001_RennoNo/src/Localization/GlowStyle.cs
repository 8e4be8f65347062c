using SkiaSharp;

namespace Localization;

/// <summary>
/// Une lueur rendue sur une zone de la carte.
/// </summary>
public sealed record GlowStyle(
	SkiaSharp.SKRect Bornes,
	System.Single Plein,
	System.Single Vide,
	System.Collections.Generic.IReadOnlyList<System.ValueTuple<System.Single, System.Int32>> Lueurs)
{
	/// <summary>La zone de la carte qui reçoit l'expression.</summary>
	public SkiaSharp.SKRect Bornes { get; init; } = Bornes;

	/// <summary>L'intensité du pli plein.</summary>
	public System.Single Plein { get; init; } = Plein;

	/// <summary>L'intensité du pli vide.</summary>
	public System.Single Vide { get; init; } = Vide;

	/// <summary>Les lueurs.</summary>
	public System.Collections.Generic.IReadOnlyList<System.ValueTuple<System.Single, System.Int32>> Lueurs { get; init; } = Lueurs;
}
