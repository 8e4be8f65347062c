using SkiaSharp;

namespace App.Effects;

/// <summary>Les filtres et les dégradés de la lampe : la lumière des verres et les reflets.</summary>
public static class LampRenderer
{
    /// <summary>
    /// Un filtre de couleur qui dose la saturation et éclaircit : <paramref name="clarte"/> multiplie
    /// les canaux, <paramref name="saturation"/> mêle la couleur à sa luminance,
    /// <paramref name="chaleur"/> retient le bleu pour réchauffer la teinte, et
    /// <paramref name="alpha"/> multiplie l'opacité.
    /// </summary>
    public static SKColorFilter CreateSaturationFilter(float clarte, float saturation, float chaleur, float alpha)
    {
        float s = saturation;
        float r = 0.2126f * (1 - s), g = 0.7152f * (1 - s), b = 0.0722f * (1 - s);
        return SKColorFilter.CreateColorMatrix(new[]
        {
            clarte * (r + s), clarte * g, clarte * b, 0, 0,
            clarte * r, clarte * (g + s), clarte * b, 0, 0,
            clarte * chaleur * r, clarte * chaleur * g, clarte * chaleur * (b + s), 0, 0,
            0, 0, 0, alpha, 0,
        });
    }

    /// <summary>Un halo blanc chaud, plein au centre et nul au <paramref name="rayon"/>, d'opacité <paramref name="force"/>.</summary>
    public static SKShader CreateHaloShader(SKPoint centre, float rayon, float force)
    {
        byte a = (byte)System.Math.Round(System.Math.Clamp(force, 0f, 1f) * 255);
        return SKShader.CreateRadialGradient(centre, System.Math.Max(0.5f, rayon),
            new[] { new SKColor(255, 252, 236, a), new SKColor(255, 236, 190, (byte)(a / 3)), SKColors.Transparent },
            new[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp);
    }
}
