using SkiaSharp;

namespace Buffers;

public sealed partial class GlowTextRenderer
{
    private static readonly SKColor SelectionColor = new(255, 226, 160, 200);

    /// <summary>Le repère du focus clavier : un trait pointillé autour du texte.</summary>
    private static void DrawSelection(SKCanvas canvas, GlowCacheEntry entry, float scale)
    {
        SKRect bornes = entry.Chemin.Bounds;
        bornes.Inflate(6f * scale, 4f * scale);
        using SKPathEffect tirets = SKPathEffect.CreateDash(new[] { 3f * scale, 3f * scale }, 0);
        using SKPaint paint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = System.Math.Max(1f, scale),
            Color = SelectionColor,
            PathEffect = tirets,
        };
        canvas.DrawRoundRect(bornes, 3f * scale, 3f * scale, paint);
    }
}
