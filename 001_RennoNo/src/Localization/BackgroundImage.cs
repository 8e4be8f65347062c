using App.Effects;

namespace Localization;

/// <summary>
/// L'image de fond ainsi que son motif verre.
/// </summary>
/// <param name="Image">Image décodée du paysage.</param>
/// <param name="Verre">Motif verre à demi-échelle, absent quand il n'est pas requis.</param>
public sealed record BackgroundImage(SkiaSharp.SKImage Image, SizedImage? Verre);
