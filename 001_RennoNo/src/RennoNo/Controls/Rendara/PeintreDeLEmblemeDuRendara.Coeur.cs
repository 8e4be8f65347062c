using SkiaSharp;

namespace RennoNo.Controls.Rendara;

public sealed partial class PeintreDeLEmblemeDuRendara
{
    /// <summary>
    /// Le cœur sombre derrière le logo : un disque d'encre dont le rayon suit le survol (de
    /// <see cref="CoeurAuRepos"/> à <see cref="CoeurSurvole"/> fois la demi-unité) et le souffle ;
    /// il s'apaise dans les aspects éteints.
    /// </summary>
    private static void PeindreLeCoeur(SKCanvas canvas, SKPoint centre, float unite, ImageDeLEmblemeDuRendara image)
    {
        double facteur = CoeurAuRepos + (CoeurSurvole - CoeurAuRepos) * image.Survol;
        float rayon = (float)(CoteDuLogo / 2 * unite * facteur / CoeurSurvole * (1 + 0.02 * image.Souffle));
        if (rayon <= 0)
            return;

        double force = image.Logo == AspectDuLogo.Or ? 1 : CoeurApaise;
        using SKShader coeur = SKShader.CreateRadialGradient(centre, rayon,
            new[] { EncreDuFocus.WithAlpha(Octet(force)), EncreDuFocus.WithAlpha(Octet(force * 0.6)), SKColors.Transparent },
            new[] { 0f, 0.7f, 1f }, SKShaderTileMode.Clamp);
        using SKPaint peinture = new() { Shader = coeur, IsAntialias = true };
        canvas.DrawCircle(centre, rayon, peinture);
    }

    /// <summary>
    /// L'onde d'or qui part du logo : un cercle qui va de <see cref="DepartDeLOnde"/> à
    /// <see cref="ArriveeDeLOnde"/> en s'amincissant et s'efface au bout, avec son halo flou.
    /// </summary>
    private static void PeindreLOnde(SKCanvas canvas, SKPoint centre, float unite, float onde)
    {
        double t = System.Math.Clamp(onde, 0f, 1f);
        float rayon = (float)((DepartDeLOnde + (ArriveeDeLOnde - DepartDeLOnde) * t) * unite);
        float trait = (float)((TraitDeLOndeAuDepart + (TraitDeLOndeALArrivee - TraitDeLOndeAuDepart) * t) * unite);
        double force = 1 - t;

        using SKMaskFilter flou = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(FlouDeLOnde * unite));
        using (SKPaint halo = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = trait * 2, MaskFilter = flou, Color = Or.WithAlpha(Octet(force * ForceDuHaloDeLOnde)) })
            canvas.DrawCircle(centre, rayon, halo);
        using (SKPaint ligne = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = trait, Color = Or.WithAlpha(Octet(force)) })
            canvas.DrawCircle(centre, rayon, ligne);
    }

    /// <summary>Le repère du focus clavier : un anneau d'encre cerné d'or autour du logo.</summary>
    private static void PeindreLeFocus(SKCanvas canvas, SKPoint centre, float unite)
    {
        float rayon = (float)(CoteDuLogo / 2 * unite * CoeurSurvole / CoeurAuRepos);
        using (SKPaint encre = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4 * unite, Color = EncreDuFocus })
            canvas.DrawCircle(centre, rayon, encre);
        using (SKPaint or = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 * unite, Color = Or })
            canvas.DrawCircle(centre, rayon, or);
    }
}
