/*
 * Engraves a shutter's details onto its metal in four passes, each with its own paint. Face
 * outlines come first, then light lines whose strength sets their opacity, then filled engraved
 * diamonds, then dark joints. Each pass paints over the ones before it.
 */
using Localization;
using SkiaSharp;

namespace App.Effects;

public sealed partial class CardCompositor
{
    private static readonly SKColor FiletClair = new(255, 226, 160, 150);
    private static readonly SKColor Grave = new(20, 12, 4, 170);

    /// <summary>Grave les détails d'un volet sur son métal : faces, filets, losanges et joints.</summary>
    private static void DessinerDetails(SKCanvas canvas, ShutterGeometry volet)
    {
        using SKPaint face = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = FiletClair.WithAlpha(70) };
        // Face outlines use the light line color with its alpha replaced by 70, down from its own
        // 150.
        foreach (SKPoint[] points in volet.Faces)
        {
            using SKPath chemin = new();
            chemin.AddPoly(points, true);
            canvas.DrawPath(chemin, face);
        }

        using SKPaint filet = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
        foreach ((SKPoint debut, SKPoint fin, float force) in volet.Filets)
        {
            filet.StrokeWidth = 1.2f;
            // Each line's strength is clamped to 0 to 1 and becomes its alpha, so a strength of
            // 0.5 gives 128.
            filet.Color = FiletClair.WithAlpha((byte)System.Math.Round(255 * System.Math.Clamp(force, 0f, 1f)));
            canvas.DrawLine(debut, fin, filet);
        }

        using SKPaint grave = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Grave };
        // Engraved diamonds are closed polygons, filled in the dark engraving color.
        foreach (SKPoint[] losange in volet.LosangesGraves)
        {
            using SKPath chemin = new();
            chemin.AddPoly(losange, true);
            canvas.DrawPath(chemin, grave);
        }

        using SKPaint joint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = Grave };
        // Joints are drawn last, 1.5 wide in the same dark color, so they cross over the diamonds
        // and lines already drawn.
        foreach ((SKPoint debut, SKPoint fin) in volet.Joints)
            canvas.DrawLine(debut, fin, joint);
    }
}
