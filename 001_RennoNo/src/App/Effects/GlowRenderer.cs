/*
 * Builds a glow overlay for a card image at a pixel scale. The style's bounds are clipped to the
 * scaled window, and the card is drawn blurred and recoloured into that region. Dark, white and
 * orange layers are painted over it, and a horizontal alpha ramp then masks the result. It returns
 * the snapshot with its pixel rectangle, or null when nothing would be visible.
 */
using System;
using Localization;
using SkiaSharp;

namespace App.Effects;

public static class GlowRenderer
{
    public const float DefaultIntensity = 0.65f;

    private static readonly SKColor EclairsDevant = new(16, 11, 6, 71);
    private static readonly SKColor[] EclairsBlancs = { new(255, 236, 190, 18), new(255, 236, 190, 0) };
    private static readonly float[] EclairsBlancsPos = { 0f, 0.35f };
    private static readonly SKColor[] EclairsOranges = { new(255, 192, 104, 66), new(255, 170, 80, 20), new(255, 170, 80, 0) };
    private static readonly float[] EclairsOrangesPos = { 0f, 0.35f, 1f };

    public static (SKImage Image, SKRect Bornes)? ComposeGlowImage(SKImage carte, SKSize logique, GlowStyle style, float largeur, float hauteur, float echelle)
    {
        ArgumentNullException.ThrowIfNull(carte);
        ArgumentNullException.ThrowIfNull(style);
        SKRect bornes = style.Bornes;
        // Bounds are rounded to whole pixels and clipped to the scaled window, whose size is
        // rounded up; e.g. a 100.2-wide window at scale 2 gives 201 columns.
        SKRectI sortie = SKRectI.Intersect(
            new((int)MathF.Round(bornes.Left * echelle), (int)MathF.Round(bornes.Top * echelle), (int)MathF.Round(bornes.Right * echelle), (int)MathF.Round(bornes.Bottom * echelle)),
            new(0, 0, (int)MathF.Ceiling(largeur * echelle), (int)MathF.Ceiling(hauteur * echelle)));
        if (sortie.Width <= 0 || sortie.Height <= 0 || logique.Width <= 0 || logique.Height <= 0)
            return null;
        using SKSurface surface = SKSurface.Create(new SKImageInfo(sortie.Width, sortie.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear();
        // Later drawing uses full-window scaled coordinates, and this translation lands them
        // inside the smaller surface.
        canvas.Translate(-sortie.Left, -sortie.Top);
        SKRect zone = new(sortie.Left, sortie.Top, sortie.Right, sortie.Bottom);
        Viewport image = Viewport.FitInto(largeur, hauteur, logique.Width, logique.Height);
        SKRect placeDeLImage = SKRect.Create((float)(image.X * echelle), (float)(image.Y * echelle), (float)(image.Largeur * echelle), (float)(image.Hauteur * echelle));
        using (SKColorFilter saturation = LampRenderer.CreateSaturationFilter(1f, 0.36f, 0.8f, 1f))
        using (SKImageFilter flou = SKImageFilter.CreateBlur(6.5f * echelle, 6.5f * echelle))
        using (SKImageFilter filtre = SKImageFilter.CreateColorFilter(saturation, flou))
        using (SKPaint paint = new() { ImageFilter = filtre, FilterQuality = SKFilterQuality.Medium })
        {
            canvas.DrawImage(carte, placeDeLImage, paint);
        }
        using (SKPaint paint = new() { Color = EclairsDevant })
            canvas.DrawRect(zone, paint);
        using (SKShader voile = SKShader.CreateLinearGradient(new SKPoint(zone.Right, zone.Top), new SKPoint(zone.Left, zone.Bottom), EclairsBlancs, EclairsBlancsPos, SKShaderTileMode.Clamp))
        using (SKPaint paint = new() { Shader = voile })
            canvas.DrawRect(zone, paint);
        foreach ((float bord, int repetitions) in style.Lueurs)
        {
            float debut = bord * echelle;
            // Each entry paints an orange band from its edge, extending 15 units per repetition;
            // with negative repetitions the band runs upward, which the Min/Max on the rectangle
            // allows.
            float fin = (bord + repetitions * 15) * echelle;
            using SKShader lueur = SKShader.CreateLinearGradient(new SKPoint(0, debut), new SKPoint(0, fin), EclairsOranges, EclairsOrangesPos, SKShaderTileMode.Clamp);
            using SKPaint paint = new() { Shader = lueur };
            canvas.DrawRect(new SKRect(zone.Left, MathF.Min(debut, fin), zone.Right, MathF.Max(debut, fin)), paint);
        }
        const int Paliers = 8;
        SKColor[] couleurs = new SKColor[Paliers + 1];
        float[] positions = new float[Paliers + 1];
        for (int j = 0; j <= Paliers; j++)
        {
            float x = (float)j / Paliers;
            // Alpha follows smoothstep over nine stops: x = 0.25 gives 0.15625·255 ≈ 40, x = 0.5
            // gives 128 and x = 1 gives 255.
            couleurs[j] = SKColors.Black.WithAlpha((byte)MathF.Round(x * x * (3 - 2 * x) * 255f));
            positions[j] = x;
        }
        // DstIn keeps existing pixels in proportion to this alpha, so everything before Vide is
        // cleared and everything past Plein is untouched.
        using (SKShader fondu = SKShader.CreateLinearGradient(new SKPoint(style.Vide * echelle, 0), new SKPoint(style.Plein * echelle, 0), couleurs, positions, SKShaderTileMode.Clamp))
        using (SKPaint paint = new() { Shader = fondu, BlendMode = SKBlendMode.DstIn })
            canvas.DrawRect(zone, paint);
        return (surface.Snapshot(), new SKRect(sortie.Left, sortie.Top, sortie.Right, sortie.Bottom));
    }
}
