/*
 * Paints one frame of the window transition from an EasingCurve. DrawCorona drops the canvas
 * transform, works in device pixels over the layout rectangle and stacks its layers in a fixed
 * order: black fill, the scene redrawn scaled and color-filtered with optional ghost copies,
 * scanlines, a glow at the sign, the annulus and flare at the eye, a dark veil, then a horizontal
 * line and a point at the center. Each layer is skipped when its level is zero, and a full veil
 * paints only black. DrawEclipse runs the same path with fixed default settings. The renderer owns
 * a cached scanline tile, which Dispose frees.
 */
using System;
using SkiaSharp;

namespace App.Effects;

public sealed class EclipseRenderer : IDisposable
{
    /// <summary>
    /// Half the thickness of the center line, in device pixels per unit of canvas scale, so the
    /// line is 3 pixels tall at scale 1.
    /// </summary>
    public const float TraitThicknessScale = 1.5f;

    /// <summary>
    /// Annulus radius in pixels when the layout height equals ReferenceHeight at scale 1.
    /// DrawCorona multiplies it by sizeScale and by TailleDeLAnneau.
    /// </summary>
    public const float AnnulusBaseSize = 283f;

    /// <summary>
    /// Flare radius at the reference height and scale 1. It grows by up to 30 percent more as Eclat
    /// rises to 1.
    /// </summary>
    public const float FlareBaseSize = 260f;

    /// <summary>
    /// Layout height at which the annulus and flare keep their base sizes. A layout 310 high at
    /// scale 1 halves both.
    /// </summary>
    public const float ReferenceHeight = 620f;

    /// <summary>
    /// One-pixel-wide tile holding one scanline period. It is owned here, rebuilt by DrawScanlines
    /// and freed by Dispose.
    /// </summary>
    private SKBitmap _scanlineBitmap;

    /// <summary>
    /// Repeating shader over _scanlineBitmap, kept between frames so the tile is rebuilt only when
    /// the spacing changes.
    /// </summary>
    private SKShader _scanlineShader;

    /// <summary>
    /// The spacing the cached tile was built for; it stays zero until the first build.
    /// </summary>
    private int _scanlineSpacing;

    public static readonly EclipseLayout DefaultLayout = new EclipseLayout(2f, 2f, 1f, 1f, 1f, 1f, 1f);

    public static readonly EasingCurve DefaultSettings;

    static EclipseRenderer()
    {
        // Starts from the clean image and raises the levels. Every effect gate in DrawCorona is a
        // strict greater-than-zero test, so each non-zero level here lets its layer run, while
        // Voile stays below 1 so the all-black shortcut is not taken. Noir keeps its zero, so
        // neither the black fill nor the transformed scene is drawn.
        EasingCurve settings = EasingCurve.ImageNette;
        settings.Scene = 0.00392156862745098;
        settings.EchelleX = 1.05;
        settings.EchelleY = 0.5;
        settings.Zoom = 1.2;
        settings.Clarte = 3.6;
        settings.Saturation = 0.4;
        settings.Fantome = 0.34;
        settings.Trame = 0.00392156862745098;
        settings.Trait = 0.00392156862745098;
        settings.LargeurDuTrait = 0.5;
        settings.Point = 0.00392156862745098;
        settings.Embrasement = 0.00392156862745098;
        settings.Anneau = 0.00392156862745098;
        settings.Eclat = 0.00392156862745098;
        settings.Voile = 0.00392156862745098;
        DefaultSettings = settings;
    }

    public void DrawCorona(SKCanvas canvas, EasingCurve settings, EclipseLayout layout, SKImage scene)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Saves the canvas state so the matrix reset below is undone by RestoreToCount in the
        // finally block, including on the early return.
        int saveCount = canvas.Save();
        try
        {
            SKMatrix totalMatrix = canvas.TotalMatrix;
            // The canvas scale comes from the horizontal factor of the current matrix and is
            // floored at 0.01, so sizes never reach zero or go negative.
            float scale = Math.Max(0.01f, totalMatrix.ScaleX);
            // From here on, drawing is in device pixels, and layout points are mapped by hand
            // through the saved matrix.
            canvas.ResetMatrix();
            SKPoint origin = totalMatrix.MapPoint(0f, 0f);
            float width = layout.Largeur * scale;
            float height = layout.Hauteur * scale;
            // The frame in device pixels: an 800 by 600 layout at scale 1.5, with its origin
            // mapped to (10, 20), gives a 1200 by 900 rectangle starting at that point.
            SKRect bounds = SKRect.Create(origin.X, origin.Y, width, height);
            SKPoint center = new SKPoint(bounds.MidX, bounds.MidY);
            SKPoint eye = totalMatrix.MapPoint(layout.EyeX, layout.EyeY);
            // Size factor for the annulus and flare: layout height over ReferenceHeight, times the
            // canvas scale. At height 620 and scale 2 it is 2.
            float sizeScale = layout.Hauteur / ReferenceHeight * scale;
            // A full veil hides everything, so only the black rectangle is painted and every other
            // layer is skipped.
            if (settings.ToutCouvert)
            {
                using (SKPaint paint = new SKPaint { Color = SKColors.Black, IsAntialias = false })
                {
                    canvas.DrawRect(bounds, paint);
                }
                return;
            }
            if (settings.NoirDessine)
            {
                using (SKPaint paint = new SKPaint { Color = SKColors.Black.WithAlpha(ToAlpha(settings.Noir)), IsAntialias = false })
                {
                    canvas.DrawRect(bounds, paint);
                }
            }
            // The scene is drawn over the black fill, so the black shows through wherever the
            // scaled scene leaves gaps or is translucent.
            if (settings.SceneTransformee && scene != null)
            {
                DrawTransformedScene(canvas, settings, scene, center, eye);
            }
            if (settings.Trame > 0d)
            {
                this.DrawScanlines(canvas, bounds, settings.Trame, scale);
            }
            if (settings.Embrasement > 0d)
            {
                // The sign glow uses its own layout point and radius, both mapped to device
                // pixels. Its intensity of 1.4 is capped by ScaleAlpha's clamp only where a factor
                // would pass 1; here the center reaches 84 percent of the level's alpha.
                SKPoint sign = totalMatrix.MapPoint(layout.SigneX, layout.SigneY);
                DrawGlow(canvas, sign, layout.RayonDuSigne * scale, settings.Embrasement, new SKColor(255, 190, 90), new SKColor(255, 120, 30), 1.4);
            }
            if (settings.Anneau > 0d)
            {
                // The radius scales with layout height and TailleDeLAnneau: at height 620, scale 1
                // and size 1 it is 283 pixels.
                DrawAnnulus(canvas, eye, AnnulusBaseSize * sizeScale * (float)settings.TailleDeLAnneau, settings.Anneau);
            }
            if (settings.Eclat > 0d)
            {
                // The flare radius grows with its own level: at Eclat 1 it is 1.3 times the base,
                // or 338 pixels at the reference height.
                DrawGlow(canvas, eye, FlareBaseSize * sizeScale * (float)(1.0 + 0.3 * settings.Eclat), settings.Eclat, new SKColor(255, 226, 150), new SKColor(255, 170, 60), 1.0);
            }
            // The veil comes after the glows so it dims them too, but before the line and point,
            // which stay bright on top of it.
            if (settings.Voile > 0d)
            {
                using (SKPaint paint = new SKPaint { Color = SKColors.Black.WithAlpha(ToAlpha(settings.Voile)), IsAntialias = false })
                {
                    canvas.DrawRect(bounds, paint);
                }
            }
            if (settings.Trait > 0d)
            {
                DrawTrait(canvas, bounds, center, settings, scale);
            }
            if (settings.Point > 0d)
            {
                DrawPoint(canvas, center, settings, scale);
            }
        }
        finally
        {
            canvas.RestoreToCount(saveCount);
        }
    }

    public void DrawEclipse(SKCanvas canvas, SKImage scene)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        int saveCount = canvas.Save();
        try
        {
            SKMatrix totalMatrix = canvas.TotalMatrix;
            SKPoint origin = totalMatrix.MapPoint(0f, 0f);
            canvas.ResetMatrix();
            // Limits output to a square one device pixel wide at the mapped origin. The clip is
            // set under the identity matrix so it is in device pixels, then the transform is put
            // back so DrawCorona reads the same scale and origin.
            canvas.ClipRect(SKRect.Create(origin.X, origin.Y, 1f, 1f), SKClipOperation.Intersect, false);
            canvas.SetMatrix(totalMatrix);
            this.DrawCorona(canvas, DefaultSettings, DefaultLayout, scene);
        }
        finally
        {
            canvas.RestoreToCount(saveCount);
        }
    }

    public void Dispose()
    {
        // Nulling the fields lets a later DrawScanlines rebuild the tile instead of reusing
        // disposed objects, and makes a second Dispose do nothing.
        _scanlineShader?.Dispose();
        _scanlineShader = null;
        _scanlineBitmap?.Dispose();
        _scanlineBitmap = null;
    }

    /// <summary>
    /// PreConcat applies the inner zoom around the eye first, then the X and Y scale around the
    /// center. With a zoom of 1, a center at (400, 300) and a Y scale of 0.5, a point at y 500
    /// lands at y 400.
    /// </summary>
    public static SKMatrix CreateScaleMatrix(double scaleX, double scaleY, double zoom, SKPoint center, SKPoint eye)
    {
        SKMatrix outer = SKMatrix.CreateScale((float)scaleX, (float)scaleY, center.X, center.Y);
        SKMatrix inner = SKMatrix.CreateScale((float)zoom, (float)zoom, eye.X, eye.Y);
        return outer.PreConcat(inner);
    }

    /// <summary>
    /// Returns a 4 by 5 row-major color matrix. Each color row mixes the pixel's luminance,
    /// weighted 0.2126, 0.7152 and 0.0722, by one minus saturation with the channel itself by
    /// saturation, then multiplies the result by brightness; alpha passes through and no offsets
    /// are added. Saturation 1 with brightness 1 gives the identity, and saturation 0 gives gray.
    /// With brightness 3.6 and saturation 0.4, the red-from-red term is 3.6 times (0.6 times 0.2126
    /// plus 0.4), about 1.899.
    /// </summary>
    public static float[] BuildColorMatrix(double brightness, double saturation)
    {
        double s = saturation;
        float Scale(double value) => (float)(brightness * value);
        return new float[20]
        {
            Scale((1.0 - s) * 0.2126 + s),
            Scale((1.0 - s) * 0.7152),
            Scale((1.0 - s) * 0.0722),
            0f,
            0f,
            Scale((1.0 - s) * 0.2126),
            Scale((1.0 - s) * 0.7152 + s),
            Scale((1.0 - s) * 0.0722),
            0f,
            0f,
            Scale((1.0 - s) * 0.2126),
            Scale((1.0 - s) * 0.7152),
            Scale((1.0 - s) * 0.0722 + s),
            0f,
            0f,
            0f,
            0f,
            0f,
            1f,
            0f
        };
    }

    private static void DrawTransformedScene(SKCanvas canvas, EasingCurve settings, SKImage scene, SKPoint center, SKPoint eye)
    {
        // A color filter is built only when brightness or saturation is more than 0.001 away from
        // 1; otherwise the layers draw with a null filter. The using block disposes the filter
        // after all layers are drawn.
        using (SKColorFilter filter = Math.Abs(settings.Clarte - 1.0) > 0.001 || Math.Abs(settings.Saturation - 1.0) > 0.001
            ? SKColorFilter.CreateColorMatrix(BuildColorMatrix(settings.Clarte, settings.Saturation))
            : null)
        {
            if (settings.Fantome > 0d)
            {
                // Ghost spread grows as zoom rises past 1 and reaches its cap at zoom 8.5. At Zoom
                // 1.2 it is about 0.027, so the two ghosts zoom to about 1.2016 and 1.2032.
                double spread = Math.Clamp((settings.Zoom - 1.0) / 7.5, 0.0, 1.0);
                // The outer ghost draws first and the main layer last, so nearer copies paint over
                // farther ones. The outer ghost also gets a reduced opacity factor.
                for (int ghost = 2; ghost >= 1; ghost--)
                {
                    double opacity = settings.Scene * settings.Fantome * ((ghost == 1) ? 1.0 : 0.6470588235294117);
                    double zoom = settings.Zoom * (1.0 + ghost * 0.05 * spread);
                    DrawSceneLayer(canvas, scene, CreateScaleMatrix(settings.EchelleX, settings.EchelleY, zoom, center, eye), opacity, filter);
                }
            }
            // The main layer is drawn at full scene opacity with the unspread zoom, sharing the
            // filter and center with the ghosts.
            DrawSceneLayer(canvas, scene, CreateScaleMatrix(settings.EchelleX, settings.EchelleY, settings.Zoom, center, eye), settings.Scene, filter);
        }
    }

    private static void DrawSceneLayer(SKCanvas canvas, SKImage image, SKMatrix matrix, double opacity, SKColorFilter filtre)
    {
        // A white paint carrying the layer opacity as its alpha changes only the image's
        // transparency, not its colors. Images are sampled with low filter quality and no
        // antialiasing.
        SKPaint paint = new SKPaint();
        paint.FilterQuality = SKFilterQuality.Low;
        paint.IsAntialias = false;
        paint.Color = SKColors.White.WithAlpha(ToAlpha(opacity));
        paint.ColorFilter = filtre;
        using (paint)
        {
            canvas.Save();
            // SetMatrix replaces the device-pixel identity left by DrawCorona, so the scene
            // transform places the image's own pixels. Restore then brings the identity back for
            // the next layer.
            canvas.SetMatrix(matrix);
            canvas.DrawImage(image, 0f, 0f, paint);
            canvas.Restore();
        }
    }

    private void DrawScanlines(SKCanvas canvas, SKRect bounds, double opacity, float scale)
    {
        // The dark band height in device pixels follows the rounded canvas scale, with a minimum
        // of 1. Scale 2 gives a 6-pixel tile with 2 dark rows at the top.
        int spacing = Math.Max(1, (int)Math.Round((double)scale));
        // Rebuilt only on first use or when the spacing changes; the old shader and bitmap are
        // disposed first.
        if (_scanlineShader == null || _scanlineSpacing != spacing)
        {
            _scanlineShader?.Dispose();
            _scanlineBitmap?.Dispose();
            _scanlineBitmap = new SKBitmap(new SKImageInfo(1, 3 * spacing, SKColorType.Rgba8888, SKAlphaType.Premul));
            for (int y = 0; y < 3 * spacing; y++)
            {
                _scanlineBitmap.SetPixel(0, y, y < spacing ? new SKColor(0, 0, 0, 140) : SKColors.Transparent);
            }
            // The tile repeats in both directions and is translated to the rectangle's top-left
            // corner, so the bands start at its edge.
            _scanlineShader = SKShader.CreateBitmap(_scanlineBitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, SKMatrix.CreateTranslation(bounds.Left, bounds.Top));
            _scanlineSpacing = spacing;
        }
        // The paint's alpha, taken from the Trame level, multiplies the tile's own alpha of 140.
        using (SKPaint paint = new SKPaint { Shader = _scanlineShader, Color = SKColors.White.WithAlpha(ToAlpha(opacity)), IsAntialias = false })
        {
            canvas.DrawRect(bounds, paint);
        }
    }

    private static void DrawAnnulus(SKCanvas canvas, SKPoint center, float radius, double strength)
    {
        // A radius of zero or less draws nothing.
        if (radius <= 0f)
        {
            return;
        }
        byte alpha = ToAlpha(strength);
        using SKShader shader = SKShader.CreateRadialGradient(center, radius, new SKColor[4]
        {
            SKColors.Transparent,
            new SKColor(255, 190, 90, ScaleAlpha(alpha, 0.85)),
            new SKColor(255, 120, 30, ScaleAlpha(alpha, 0.35)),
            SKColors.Transparent
        }, new float[4] { 0.38f, 0.46f, 0.54f, 0.66f }, SKShaderTileMode.Clamp);
        using SKPaint paint = new SKPaint { Shader = shader, IsAntialias = true };
        // The gradient is transparent inside 38 percent of the radius, peaks near 46 percent and
        // fades out by 66 percent, so a circle of 0.66 times the radius holds all visible color.
        // At a radius of 283, the brightest ring sits near 130 pixels and the circle is about 187
        // pixels.
        canvas.DrawCircle(center, radius * 0.66f, paint);
    }

    private static void DrawGlow(SKCanvas canvas, SKPoint center, float radius, double strength, SKColor inner, SKColor outer, double intensity)
    {
        if (radius <= 0f)
        {
            return;
        }
        byte alpha = ToAlpha(strength);
        using SKShader shader = SKShader.CreateRadialGradient(center, radius, new SKColor[3]
        {
            inner.WithAlpha(ScaleAlpha(alpha, 0.6 * intensity)),
            outer.WithAlpha(ScaleAlpha(alpha, 0.28 * intensity)),
            SKColors.Transparent
        }, new float[3] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp);
        SKPaint glowPaint = new SKPaint();
        glowPaint.Shader = shader;
        // Plus blending adds the glow to the pixels below it, so it can only brighten, never
        // darken.
        glowPaint.BlendMode = SKBlendMode.Plus;
        glowPaint.IsAntialias = true;
        using SKPaint paint = glowPaint;
        canvas.DrawCircle(center, radius, paint);
    }

    private static void DrawTrait(SKCanvas canvas, SKRect bounds, SKPoint center, EasingCurve settings, float scale)
    {
        // The line spans a clamped share of the frame width, centered: a 1000-pixel frame with
        // LargeurDuTrait 0.5 gives a 500-pixel line.
        float halfWidth = (float)(bounds.Width * Math.Clamp(settings.LargeurDuTrait, 0.0, 1.0) / 2.0);
        float halfHeight = TraitThicknessScale * scale;
        SKRect rect = new SKRect(center.X - halfWidth, center.Y - halfHeight, center.X + halfWidth, center.Y + halfHeight);
        byte alpha = ToAlpha(settings.Trait);
        // Two blurred halos go under the sharp core: first a tight pale one, then a wide orange
        // one.
        DrawBlurredRect(canvas, rect, 2f * scale, 5f * scale, new SKColor(255, 232, 170, ScaleAlpha(alpha, 0.9)));
        DrawBlurredRect(canvas, rect, 8f * scale, 17f * scale, new SKColor(255, 170, 70, ScaleAlpha(alpha, 0.55)));
        using SKShader shader = SKShader.CreateLinearGradient(new SKPoint(rect.Left, 0f), new SKPoint(rect.Right, 0f), new SKColor[5]
        {
            SKColors.Transparent,
            new SKColor(255, 246, 220, alpha),
            new SKColor(255, 255, 255, alpha),
            new SKColor(255, 246, 220, alpha),
            SKColors.Transparent
        }, new float[5] { 0f, 0.12f, 0.5f, 0.88f, 1f }, SKShaderTileMode.Clamp);
        using SKPaint paint = new SKPaint { Shader = shader, IsAntialias = true };
        // The core fades to transparent over the outer 12 percent at each end and is whitest at
        // its middle.
        canvas.DrawRect(rect, paint);
    }

    private static void DrawBlurredRect(SKCanvas canvas, SKRect bounds, float inflate, float sigma, SKColor color)
    {
        SKRect rect = bounds;
        rect.Inflate(inflate, inflate);
        using SKMaskFilter blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, sigma));
        SKPaint blurPaint = new SKPaint();
        blurPaint.Color = color;
        blurPaint.MaskFilter = blur;
        blurPaint.IsAntialias = true;
        using (blurPaint)
        {
            canvas.DrawRect(rect, blurPaint);
        }
    }

    private static void DrawPoint(SKCanvas canvas, SKPoint center, EasingCurve settings, float scale)
    {
        // Dot size is TailleDuPoint times the canvas scale. A negative size is clamped to zero,
        // and a zero size draws nothing.
        float size = (float)Math.Max(0.0, settings.TailleDuPoint) * scale;
        if (!(size <= 0f))
        {
            byte alpha = ToAlpha(settings.Point);
            // Three layers go from wide to small, each over the last: an orange halo 59 times the
            // size, a pale glow 21 times the size, and a solid white core 5 times the size.
            DrawSoftDot(canvas, center, 59f * size, new SKColor(255, 170, 70, ScaleAlpha(alpha, 0.6)));
            DrawSoftDot(canvas, center, 21f * size, new SKColor(255, 240, 200, ScaleAlpha(alpha, 0.95)));
            SKPaint paint = new SKPaint();
            paint.Color = new SKColor(255, 255, 255, alpha);
            paint.IsAntialias = true;
            using (paint)
            {
                canvas.DrawCircle(center, 5f * size, paint);
            }
        }
    }

    /// <summary>
    /// A radial fade from the full color at the center, to a third of its alpha at 35 percent of
    /// the radius, to transparent at the edge.
    /// </summary>
    private static void DrawSoftDot(SKCanvas canvas, SKPoint center, float radius, SKColor color)
    {
        using SKShader shader = SKShader.CreateRadialGradient(center, radius, new SKColor[3]
        {
            color,
            color.WithAlpha((byte)(color.Alpha / 3)),
            SKColors.Transparent
        }, new float[3] { 0f, 0.35f, 1f }, SKShaderTileMode.Clamp);
        SKPaint dotPaint = new SKPaint();
        dotPaint.Shader = shader;
        dotPaint.IsAntialias = true;
        using SKPaint paint = dotPaint;
        canvas.DrawCircle(center, radius, paint);
    }

    private static byte ToAlpha(double value)
    {
        // Clamps the level to the range 0 to 1 and rounds it to a byte: 0.5 gives 127.5, which
        // rounds to the even value 128.
        return (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);
    }

    private static byte ScaleAlpha(byte alpha, double factor)
    {
        // Scales an alpha by a factor clamped to the range 0 to 1, so any factor above 1 acts as
        // 1. An alpha of 200 at factor 0.85 gives 170.
        return (byte)Math.Round(alpha * Math.Clamp(factor, 0.0, 1.0));
    }
}
