/*
 * Draws a word as vector glyph outlines on a Skia canvas, with glow, shadows, a dark outline and
 * lit metallic faces. Prepare measures the text and shrinks its size and spacing until it fits the
 * maximum width. Draw and HitTest then take that same MeasureResult. Draw reuses or rebuilds one
 * cached entry keyed on text, size, spacing, offset and scale, and blends that entry's
 * pre-rendered layer images with opacities taken from the animation frame. Per frame, only the
 * progress fill, label, sparks, reflection and selection are drawn afresh. Dispose releases the
 * cache and both typefaces.
 */
using App.Effects;
using SkiaSharp;

namespace Buffers;

/// <summary>
/// Rend un texte lumineux vectoriellement sur un canevas Skia. Halo, ombres, contour et faces
/// sont préparés en calques mis en cache pour chaque texte et chaque échelle, puis composés à
/// chaque image avec la barre de progression, les étincelles et le reflet.
/// </summary>
public sealed partial class GlowTextRenderer : ICanvasRenderer, System.IDisposable
{
    /// <summary>
    /// Prepare picks the Connexion pair for that template and the Progression pair for every other
    /// template, before any shrinking to MaxTextWidth.
    /// </summary>
    public const float ProgressionFontSize = 47.24f;
    public const float ProgressionLetterSpacing = 4.724f;
    public const float ConnexionFontSize = 31.14f;
    public const float ConnexionLetterSpacing = 2.362f;
    /// <summary>
    /// The baseline is placed at BaseY + BodyHeightFactor × size; for size 47.24 that gives 173.9 +
    /// 33.07 = 206.97 in unscaled units.
    /// </summary>
    public const float BaseY = 173.9f;
    /// <summary>
    /// Prepare scales size, spacing and glyph widths down together whenever the measured width goes
    /// past this value.
    /// </summary>
    public const float MaxTextWidth = 279.0f;
    public const float LabelBaselineY = 233.0f;
    public const float LabelFontSize = 11.27f;
    public const float DefaultMargin = 4.0f;
    public const float BodyHeightFactor = 0.7f;
    /// <summary>
    /// A centring offset is kept only if its magnitude is at most this fraction of the total text
    /// width.
    /// </summary>
    public const float CenterTolerance = 0.15f;

    /// <summary>
    /// Each colour table is paired by index with the stops array that follows it, so both must have
    /// the same length.
    /// </summary>
    private static readonly SKColor[] GoldColors =
    {
        new SKColor(210, 154, 60),
        new SKColor(246, 209, 118),
        new SKColor(255, 242, 196),
        new SKColor(255, 251, 230),
        new SKColor(249, 215, 126),
        new SKColor(210, 154, 62),
        new SKColor(138, 90, 28),
    };

    private static readonly float[] GoldStops = { 0.0f, 0.18f, 0.4f, 0.5f, 0.58f, 0.8f, 1.0f };

    private static readonly SKColor[] EmberColors =
    {
        new SKColor(255, 176, 74),
        new SKColor(255, 230, 160),
        new SKColor(255, 253, 242),
        new SKColor(255, 210, 122),
        new SKColor(255, 154, 48),
        new SKColor(184, 82, 14),
    };

    private static readonly float[] EmberStops = { 0.0f, 0.3f, 0.5f, 0.64f, 0.86f, 1.0f };

    private static readonly SKColor[] UnlitColors =
    {
        new SKColor(74, 54, 24),
        new SKColor(122, 96, 52),
        new SKColor(109, 83, 41),
        new SKColor(44, 31, 13),
    };

    private static readonly float[] UnlitStops = { 0.0f, 0.45f, 0.55f, 1.0f };

    private static readonly SKColor[] ProgressColors =
    {
        new SKColor(255, 233, 168),
        new SKColor(255, 251, 232),
        new SKColor(255, 209, 106),
        new SKColor(255, 138, 36),
    };

    private static readonly float[] ProgressStops = { 0.0f, 0.45f, 0.6f, 1.0f };

    /// <summary>
    /// The alpha falls to zero along the gradient, so the additive fire layer fades out towards its
    /// end point.
    /// </summary>
    private static readonly SKColor[] FireColors =
    {
        new SKColor(255, 106, 16, 217),
        new SKColor(255, 179, 71, 64),
        new SKColor(255, 210, 127, 0),
    };

    private static readonly float[] FireStops = { 0.0f, 0.55f, 1.0f };

    private static readonly SKColor GlowColor = new(255, 122, 40);
    private static readonly SKColor StrongGlowColor = new(255, 138, 42);
    private static readonly SKColor OutlineColor = new(22, 10, 2);
    private static readonly SKColor SpecularColor = new(255, 246, 220);
    private static readonly SKColor ProgressEdgeColor = new(255, 253, 240);
    private static readonly SKColor LabelColor = new(255, 241, 200);
    private static readonly SKColor SparkColor = new(255, 196, 90);
    private static readonly SKColor SparkHighlightColor = new(255, 241, 196);

    /// <summary>
    /// These are unscaled vertical coordinates and are multiplied by the render scale at each use.
    /// The fire gradient starts at the lower value and runs upward.
    /// </summary>
    private const float FaceGradientTop = 171.8f;
    private const float FaceGradientBottom = 209.4f;
    private const float FireGradientEnd = 167.9f;
    private const float FireGradientStart = 216.4f;
    /// <summary>
    /// This is the vertical extent of the progress fill band, in unscaled units.
    /// </summary>
    private const float ProgressTop = 156.8f;
    private const float ProgressBottom = 223.3f;
    private const float GlowBlur = 9.66f;
    private const float StrongGlowBlur = 18.25f;
    private const float WideShadowBlur = 11.81f;
    private const float NearShadowBlur = 4.83f;
    private const float OutlineWidth = 4.08f;
    private const float BevelBlur = 1.4f;
    private const float SurfaceScale = 3.6f;
    private const float LabelSpacingFactor = 0.2f;
    /// <summary>
    /// Divides or multiplies the scale to convert lengths for the progress wave, the sparks and the
    /// bevel surface scale.
    /// </summary>
    private const float UnitScale = 0.9313725f;
    private const float StrokeFactor = 0.06f;
    private const int SparkCount = 14;

    private readonly SKTypeface typeface;
    private readonly SKTypeface fallbackTypeface;
    /// <summary>
    /// Only one entry is held at a time. It is disposed and replaced whenever the cache key
    /// changes.
    /// </summary>
    private GlowCacheEntry cache;

    /// <summary>
    /// The primary typeface is required, and the fallback may be null. The renderer takes ownership
    /// of both, because Dispose disposes them.
    /// </summary>
    public GlowTextRenderer(SKTypeface police, SKTypeface secours)
    {
        ArgumentNullException.ThrowIfNull(police);
        typeface = police;
        fallbackTypeface = secours;
    }

    public MeasureResult Prepare(TextInput input)
    {
        // For empty input, Prepare returns the default MeasureResult without measuring anything.
        if (input.Vide)
        {
            return default(MeasureResult);
        }

        float size;
        float spacing;
        if (input.Gabarit == RennoNo.Effets.GabaritDuMot.Connexion)
        {
            size = ConnexionFontSize;
            spacing = ConnexionLetterSpacing;
        }
        else
        {
            size = ProgressionFontSize;
            spacing = ProgressionLetterSpacing;
        }

        float width;
        using (SKFont font = CreateFont(SelectTypeface(input.Texte), size))
        {
            float[] widths = ShapeText(font, input.Texte).Item2;
            width = MeasureWidth(widths, spacing);
            // Example: a measured width of 350 gives ratio 279/350 ≈ 0.797, so size 47.24 becomes
            // ≈ 37.66 and spacing 4.724 becomes ≈ 3.77.
            if (width > MaxTextWidth && width > 0f)
            {
                float ratio = MaxTextWidth / width;
                size = size * ratio;
                spacing = spacing * ratio;
                width = MaxTextWidth;
                // The glyph widths are scaled too, so the centre offset below is computed at the
                // final size.
                for (int i = 0; i < widths.Length; i++)
                {
                    widths[i] = widths[i] * ratio;
                }
            }

            return new MeasureResult(width, size, spacing, width, ComputeCenterOffset(input.Texte, widths, spacing, width));
        }
    }

    public bool HitTest(double x, double y, MeasureResult measure)
    {
        if (measure.Vide)
        {
            return false;
        }

        // The hit box is centred at x = 102 plus the offset, with a 4-unit slack on each side.
        // Example: width 200 and offset 0 accept x from −2 to 206.
        float center = 102f + measure.Decalage;
        bool withinX = System.Math.Abs(x - center) <= measure.Largeur / 2f + 4f;
        // The vertical range runs from just above the baseline reference down to 4 units below the
        // baseline. For size 47.24 that is about 169.9 to 210.97.
        bool withinY = y >= 169.89999389648438 && y <= BaseY + BodyHeightFactor * measure.Corps + 4f;
        return withinX && withinY;
    }

    public void Draw(SKCanvas canvas, float scale, TextInput input, MeasureResult measure, AnimationFrame frame, bool selected)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (measure.Vide)
        {
            return;
        }

        GlowCacheEntry entry = GetCacheEntry(input, measure, scale);
        // In progress mode the word is forced fully unlit with no hover, so the progress fill is
        // drawn over the unlit face.
        bool showsProgress = input.Gabarit == RennoNo.Effets.GabaritDuMot.Progression && input.Progression >= 0.0;
        float unlit = (showsProgress ? 1f : frame.Eteint);
        float hover = (showsProgress ? 0f : frame.Survol * (1f - frame.Eteint));
        // Light is the stronger of hover and illumination, with illumination scaled by the lit
        // fraction. Example: Eteint 0, Survol 0.5, Illumination 0.2 give hover 0.5 and light 0.5,
        // so the glow opacity is 0.75.
        float light = System.Math.Max(hover, frame.Illumination * (1f - unlit));
        // Lerp clamps its amount, so a fully unlit word keeps a faint glow of 0.12.
        entry.DrawLayer(canvas, Calque.Lueur, Lerp(0.5f + 0.5f * light, 0.12f, unlit));
        entry.DrawLayer(canvas, Calque.LueurForte, 0.9f * hover * (1f - unlit));
        entry.DrawLayer(canvas, Calque.OmbreLarge, Lerp(Lerp(0.7f, 0.5f, hover), 0.85f, unlit));
        entry.DrawLayer(canvas, Calque.OmbreProche, Lerp(Lerp(0.92f, 0.5f, hover), 0.85f, unlit));
        // Layers are drawn back to front in enum order. The outline is always drawn at full
        // opacity.
        entry.DrawLayer(canvas, Calque.Contour, 1f);
        entry.DrawLayer(canvas, Calque.FaceDOr, 1f - unlit);
        entry.DrawLayer(canvas, Calque.FaceEteinte, unlit);
        entry.DrawLayer(canvas, Calque.FaceDeBraise, hover);
        entry.DrawLayer(canvas, Calque.Fire, hover);
        if (showsProgress)
        {
            // Progress is clamped to 0..1, and the label is drawn only in progress mode.
            DrawProgress(canvas, entry, (float)System.Math.Clamp(input.Progression, 0.0, 1.0), frame.Temps, scale);
            DrawLabel(canvas, input.Legende, scale);
        }
        else if (hover > 0.004f)
        {
            DrawSparks(canvas, entry, frame.Temps, hover, scale);
        }

        // The reflection uses the frame's Eteint directly, not the forced unlit value, so it can
        // also appear in progress mode. A negative Reflet turns it off.
        float lit = 1f - frame.Eteint;
        if (frame.Reflet >= 0f && lit > 0.004f)
        {
            DrawReflection(canvas, entry, frame.Reflet, lit, scale);
        }

        if (selected)
        {
            DrawSelection(canvas, entry, scale);
        }
    }

    public void Dispose()
    {
        // The cache entry is disposed first, then both typefaces, which the constructor took over.
        cache?.Dispose();
        typeface.Dispose();
        fallbackTypeface?.Dispose();
    }

    /// <summary>
    /// Key fields are compared with exact float equality, so any change in scale or measure
    /// rebuilds all nine layers.
    /// </summary>
    private GlowCacheEntry GetCacheEntry(TextInput input, MeasureResult measure, float scale)
    {
        (string, float, float, float, float) key = (input.Texte, measure.Corps, measure.Interlettrage, measure.Decalage, scale);
        if (cache != null)
        {
            var (cachedText, cachedSize, cachedSpacing, cachedOffset, cachedScale) = cache.CacheKey;
            var (text, size, spacing, offset, currentScale) = key;
            if (cachedText == text && cachedSize == size && cachedSpacing == spacing && cachedOffset == offset && cachedScale == currentScale)
            {
                return cache;
            }
        }

        // The previous entry is disposed before the new path and layers are built, so only one set
        // of images is alive at a time.
        cache?.Dispose();
        cache = null;
        SKPath path = BuildTextPath(input.Texte, measure, scale);
        cache = new GlowCacheEntry(key, path, scale);
        return cache;
    }

    /// <summary>
    /// Builds the glyph outlines at size × scale, starting so that the text is centred on x = 102
    /// plus the offset. The outline is then stroked and filled, with a width of 0.06 × size ×
    /// scale, to thicken it. The returned path is owned by the cache entry that receives it.
    /// </summary>
    private SKPath BuildTextPath(string text, MeasureResult measure, float scale)
    {
        using SKFont font = CreateFont(SelectTypeface(text), measure.Corps * scale);
        ushort[] glyphs;
        float[] widths;
        (glyphs, widths) = ShapeText(font, text);
        float spacing = measure.Interlettrage * scale;
        // Example: width 200, offset 0 and scale 2 give a starting x of (102 − 100) × 2 = 4.
        float x = (102f + measure.Decalage - measure.LargeurDuTexte / 2f) * scale;
        float y = (BaseY + BodyHeightFactor * measure.Corps) * scale;
        using SKPath outline = new SKPath();
        for (int i = 0; i < glyphs.Length; i++)
        {
            using (SKPath glyphPath = font.GetGlyphPath(glyphs[i]))
            {
                if (glyphPath != null && !glyphPath.IsEmpty)
                {
                    outline.AddPath(glyphPath, x, y, SKPathAddMode.Append);
                }
            }

            // Every glyph advances by its width plus the spacing, including glyphs that have no
            // path, such as spaces.
            x += widths[i] + spacing;
        }

        SKPath result = new SKPath();
        using SKPaint paint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            StrokeWidth = StrokeFactor * measure.Corps * scale,
            StrokeJoin = SKStrokeJoin.Miter,
            IsAntialias = true,
        };
        // If the stroke cannot be computed, the unthickened outline is used instead.
        if (!paint.GetFillPath(outline, result))
        {
            result.AddPath(outline);
        }

        return result;
    }

    private SKTypeface SelectTypeface(string text)
    {
        // The fallback is used only if one is given and the primary typeface lacks a glyph for any
        // character of the text.
        return fallbackTypeface == null || typeface.ContainsGlyphs(text) ? typeface : fallbackTypeface;
    }

    private static float ComputeCenterOffset(string text, float[] widths, float spacing, float totalWidth)
    {
        // The character index of the first 'U' is used as a glyph index; an index outside the
        // width array gives no offset.
        int index = text.IndexOf('U', StringComparison.Ordinal);
        if (index < 0 || index >= widths.Length)
        {
            return 0f;
        }

        float start = 0f;
        for (int i = 0; i < index; i++)
        {
            start += widths[i] + spacing;
        }

        // The returned offset shifts the word so that this letter's centre lands on x = 102.
        // Example: widths [20, 30, 20], spacing 5 and total 80 with 'U' second give start 25,
        // letter centre 40 and offset 0.
        float letterCenter = start + widths[index] / 2f;
        float offset = totalWidth / 2f - letterCenter;
        // Example: "Ux" with widths [30, 20], spacing 5 and total 55 needs an offset of 12.5. That
        // exceeds 0.15 × 55 = 8.25, so 0 is returned.
        return System.Math.Abs(offset) <= CenterTolerance * totalWidth ? offset : 0f;
    }

    private static void DrawProgress(SKCanvas canvas, GlowCacheEntry entry, float progress, float time, float scale)
    {
        // Nothing is drawn at zero progress.
        if (progress <= 0f)
        {
            return;
        }

        SKRect bounds = entry.Chemin.Bounds;
        // The band extends 4.3 units beyond the path bounds on each side, so progress 1 covers the
        // whole word.
        float left = bounds.Left - 4.3f * scale;
        float edge = left + (bounds.Width + 8.6f * scale) * progress;
        float top = ProgressTop * scale;
        float bottom = ProgressBottom * scale;
        using SKPath fill = new SKPath();
        using SKPath front = new SKPath();
        fill.MoveTo(left, top);
        fill.LineTo(edge, top);
        // The wavy front edge is sampled every 2 scaled units from top to bottom. It moves with
        // two sine waves driven by the frame time.
        for (float y = top; y <= bottom; y += 2f * scale)
        {
            float unit = y / scale * UnitScale;
            float x = edge + 2.79f * scale * MathF.Sin(unit / 5.2f + time * 5.5f) + 1.5f * scale * MathF.Sin(unit / 2.3f - time * 8f);
            fill.LineTo(x, y);
            if (front.IsEmpty)
            {
                front.MoveTo(x, y);
            }
            else
            {
                front.LineTo(x, y);
            }
        }

        fill.LineTo(left, bottom);
        fill.Close();
        canvas.Save();
        // The fill is clipped to the glyph outline, so it only colours the letters.
        canvas.ClipPath(entry.Chemin, SKClipOperation.Intersect, antialias: true);
        using (SKShader shader = SKShader.CreateLinearGradient(new SKPoint(0f, FaceGradientTop * scale), new SKPoint(0f, FaceGradientBottom * scale), ProgressColors, ProgressStops, SKShaderTileMode.Clamp))
        {
            using SKPaint paint = new SKPaint
            {
                Shader = shader,
                IsAntialias = true,
            };
            canvas.DrawPath(fill, paint);
        }

        // The bright front edge is drawn only while progress is incomplete.
        if (progress < 1f)
        {
            using SKPaint edgePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.72f * scale,
                Color = ProgressEdgeColor,
                IsAntialias = true,
            };
            canvas.DrawPath(front, edgePaint);
        }

        canvas.Restore();
    }

    private void DrawLabel(SKCanvas canvas, string text, float scale)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The label is centred on x = 102 at baseline 233, with letter spacing equal to 0.2 × the
        // font size.
        float size = LabelFontSize * scale;
        using SKFont font = CreateFont(SelectTypeface(text), size);
        ushort[] glyphs;
        float[] widths;
        (glyphs, widths) = ShapeText(font, text);
        float spacing = LabelSpacingFactor * size;
        float x = 102f * scale - MeasureWidth(widths, spacing) / 2f;
        using SKPath labelPath = new SKPath();
        for (int i = 0; i < glyphs.Length; i++)
        {
            using (SKPath glyphPath = font.GetGlyphPath(glyphs[i]))
            {
                if (glyphPath != null && !glyphPath.IsEmpty)
                {
                    labelPath.AddPath(glyphPath, x, LabelBaselineY * scale, SKPathAddMode.Append);
                }
            }

            x += widths[i] + spacing;
        }

        using SKPaint paint = new SKPaint
        {
            Color = LabelColor,
            IsAntialias = true,
        };
        canvas.DrawPath(labelPath, paint);
    }

    private static void DrawSparks(SKCanvas canvas, GlowCacheEntry entry, float time, float intensity, float scale)
    {
        SKRect bounds = entry.Chemin.Bounds;
        float unit = scale / UnitScale;
        using SKPaint paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < SparkCount; i++)
        {
            // Each spark repeats every 1.7 time units, and spark i is shifted by 0.37 × i.
            // Example: at time 0.85, spark 0 has phase 0.5, so its alpha is 0.95 × intensity.
            float phase = ((time + i * 0.37f) % 1.7f) / 1.7f;
            // Multiplying by 0.618 and keeping the fraction spreads the sparks across the word's
            // width, with a small horizontal sway.
            float x = bounds.Left + ((i * 0.618f + 0.07f) % 1f) * bounds.Width + 5f * unit * MathF.Sin(time * 2.2f + i * 1.7f);
            // Over one cycle a spark rises 64 units, starting 30.8 units below the baseline
            // reference, while its radius shrinks from 2.3 to 0.9 units.
            float y = BaseY * scale + (30.8f - phase * 64f) * unit;
            float radius = (2.3f - BevelBlur * phase) * unit;
            float alpha = MathF.Sin(MathF.PI * phase) * 0.95f * intensity;
            // Sparks with alpha at or below 0.004 are skipped. This includes the start and end of
            // each cycle, where the sine falls to zero.
            if (!(alpha <= 0.004f))
            {
                // Every third spark, counting from index 0, uses the lighter highlight colour.
                paint.Color = ((i % 3 == 0) ? SparkHighlightColor : SparkColor).WithAlpha(ToAlpha(alpha));
                canvas.DrawCircle(x, y, radius, paint);
            }
        }
    }

    private static void DrawReflection(SKCanvas canvas, GlowCacheEntry entry, float position, float intensity, float scale)
    {
        // After easing, the highlight centre slides from x = −61.2 to 265.2 unscaled at height
        // 190.9, clipped to the glyph outline.
        float eased = (float)TitleAnimator.EaseInOut(position);
        SKPoint center = new SKPoint((-61.2f + 326.4f * eased) * scale, 190.9f * scale);
        canvas.Save();
        canvas.ClipPath(entry.Chemin, SKClipOperation.Intersect, antialias: true);
        using (SKShader shader = LampRenderer.CreateHaloShader(center, 21.5f * scale, 0.95f))
        {
            using SKPaint paint = new SKPaint
            {
                Shader = shader,
                Color = SKColors.White.WithAlpha(ToAlpha(intensity)),
            };
            canvas.DrawRect(entry.Chemin.Bounds, paint);
            canvas.Restore();
        }
    }

    private static SKFont CreateFont(SKTypeface face, float size)
    {
        // Uses horizontal scale 1 and no skew. Embolden thickens the glyphs, in addition to the
        // stroke added in BuildTextPath.
        return new SKFont(face, size, 1f, 0f)
        {
            Subpixel = true,
            Edging = SKFontEdging.Antialias,
            Embolden = true,
        };
    }

    private static (ushort[], float[]) ShapeText(SKFont font, string text)
    {
        // A zero glyph count returns two empty arrays, which MeasureWidth turns into a width of 0.
        int count = font.CountGlyphs(text);
        if (count == 0)
        {
            return (System.Array.Empty<ushort>(), System.Array.Empty<float>());
        }

        ushort[] glyphs = new ushort[count];
        font.GetGlyphs(text, glyphs);
        float[] widths = new float[count];
        font.GetGlyphWidths(glyphs, widths, System.Span<SKRect>.Empty, null);
        return (glyphs, widths);
    }

    private static float MeasureWidth(float[] widths, float spacing)
    {
        if (widths.Length == 0)
        {
            return 0f;
        }

        float total = 0f;
        foreach (float width in widths)
        {
            total += width;
        }

        // Spacing is counted only between glyphs. Example: widths [20, 30, 20] with spacing 5 give
        // 70 + 10 = 80.
        return total + spacing * (widths.Length - 1);
    }

    private static float Lerp(float from, float to, float amount)
    {
        // The amount is clamped to 0..1, so results stay between the two endpoints.
        return from + (to - from) * System.Math.Clamp(amount, 0f, 1f);
    }

    private static byte ToAlpha(float opacity)
    {
        // Example: opacity 0.5 gives 127.5, which rounds to 128. Values outside 0..1 are clamped
        // to 0 or 255.
        return (byte)System.Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255);
    }

    /// <summary>
    /// The enum values index the nine-slot image and offset arrays, and Draw uses them in this
    /// order.
    /// </summary>
    private enum Calque : int
    {
        Lueur = 0,
        LueurForte = 1,
        OmbreLarge = 2,
        OmbreProche = 3,
        Contour = 4,
        FaceDOr = 5,
        FaceEteinte = 6,
        FaceDeBraise = 7,
        Fire = 8,
    }

    /// <summary>
    /// Owns the thickened outline path and one rasterised image per layer. All of them are released
    /// together in Dispose.
    /// </summary>
    private sealed class GlowCacheEntry : System.IDisposable
    {
        private readonly SKImage[] images;
        private readonly SKPoint[] offsets;
        private readonly (string Texte, float Corps, float Interlettrage, float Decalage, float Echelle) key;
        private readonly SKPath outline;

        /// <summary>
        /// All nine layers are rendered here, at construction. The outline must be assigned before
        /// AddLayer runs, because AddLayer reads its bounds.
        /// </summary>
        public GlowCacheEntry((string, float, float, float, float) cle, SKPath chemin, float scale)
        {
            images = new SKImage[9];
            offsets = new SKPoint[9];
            key = cle;
            outline = chemin;
            AddGlowLayer(Calque.Lueur, GlowBlur * scale, GlowColor);
            AddGlowLayer(Calque.LueurForte, StrongGlowBlur * scale, StrongGlowColor);
            AddGlowLayer(Calque.OmbreLarge, WideShadowBlur * scale, SKColors.Black);
            AddGlowLayer(Calque.OmbreProche, NearShadowBlur * scale, SKColors.Black);
            // The margin covers half of the outline stroke, 2.04 × scale, plus 2 pixels.
            AddLayer(Calque.Contour, 2.04f * scale + 2f, canvas =>
            {
                using SKPaint paint = new SKPaint
                {
                    Color = OutlineColor,
                    Style = SKPaintStyle.StrokeAndFill,
                    StrokeWidth = OutlineWidth * scale,
                    StrokeJoin = SKStrokeJoin.Round,
                    IsAntialias = true,
                };
                canvas.DrawPath(outline, paint);
            });
            AddFaceLayer(Calque.FaceDOr, GoldColors, GoldStops, scale);
            AddFaceLayer(Calque.FaceEteinte, UnlitColors, UnlitStops, scale);
            AddFaceLayer(Calque.FaceDeBraise, EmberColors, EmberStops, scale);
            // The fire gradient is clipped to the outline and added with Plus blending, so it only
            // brightens the pixels it covers.
            AddLayer(Calque.Fire, 2f, canvas =>
            {
                canvas.ClipPath(outline, SKClipOperation.Intersect, antialias: true);
                using SKShader shader = SKShader.CreateLinearGradient(new SKPoint(0f, FireGradientStart * scale), new SKPoint(0f, FireGradientEnd * scale), FireColors, FireStops, SKShaderTileMode.Clamp);
                using SKPaint paint = new SKPaint
                {
                    Shader = shader,
                    BlendMode = SKBlendMode.Plus,
                };
                canvas.DrawRect(outline.Bounds, paint);
            });
        }

        public (string Texte, float Corps, float Interlettrage, float Decalage, float Echelle) CacheKey
        {
            get
            {
                return key;
            }
        }

        public SKPath Chemin
        {
            get
            {
                return outline;
            }
        }

        public void DrawLayer(SKCanvas canvas, Calque layer, float opacity)
        {
            // Opacities at or below 0.004 skip the draw entirely, and a layer with no image is
            // skipped too.
            if (opacity <= 0.004f)
            {
                return;
            }

            SKImage image = images[(int)layer];
            if (image != null)
            {
                using SKPaint paint = new SKPaint
                {
                    Color = SKColors.White.WithAlpha(ToAlpha(opacity)),
                    FilterQuality = SKFilterQuality.Low,
                };
                SKPoint offset = offsets[(int)layer];
                canvas.DrawImage(image, offset.X, offset.Y, paint);
            }
        }

        public void Dispose()
        {
            foreach (SKImage image in images)
            {
                image?.Dispose();
            }

            outline.Dispose();
        }

        private void AddGlowLayer(Calque layer, float blurRadius, SKColor glowColor)
        {
            // The padding is three blur radii plus 2 pixels, so that the blurred halo is not cut
            // off at the image edge.
            AddLayer(layer, 3f * blurRadius + 2f, canvas =>
            {
                using SKMaskFilter blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blurRadius);
                using SKPaint paint = new SKPaint
                {
                    Color = glowColor,
                    MaskFilter = blur,
                    IsAntialias = true,
                };
                canvas.DrawPath(outline, paint);
            });
        }

        /// <summary>
        /// Builds a bump map from the path's blurred alpha, then lights it with specular and
        /// diffuse light. The diffuse result is multiplied with the gradient, the specular
        /// highlight is added with weights 1 and 0.75, and the result is masked back to the path's
        /// alpha.
        /// </summary>
        private void AddFaceLayer(Calque layer, SKColor[] colors, float[] stops, float scale)
        {
            AddLayer(layer, 4f, canvas =>
            {
                float blurRadius = BevelBlur * scale;
                float surface = SurfaceScale * scale / UnitScale;
                using SKColorFilter alphaFilter = SKColorFilter.CreateBlendMode(SKColors.Black, SKBlendMode.SrcIn);
                using SKImageFilter alphaMask = SKImageFilter.CreateColorFilter(alphaFilter);
                using SKImageFilter bump = SKImageFilter.CreateBlur(blurRadius, blurRadius, alphaMask);
                using SKImageFilter specular = SKImageFilter.CreateDistantLitSpecular(LightDirection(305f, 38f), SpecularColor, surface, 1.25f, 14f, bump);
                using SKImageFilter maskedSpecular = SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, alphaMask, specular);
                using SKImageFilter diffuse = SKImageFilter.CreateDistantLitDiffuse(LightDirection(305f, 50f), SKColors.White, surface, 1.34f, bump);
                using SKImageFilter shading = SKImageFilter.CreateBlendMode(SKBlendMode.Multiply, diffuse);
                using SKImageFilter lighting = SKImageFilter.CreateArithmetic(0f, 1f, 0.75f, 0f, enforcePMColor: true, maskedSpecular, shading);
                using SKImageFilter maskedLighting = SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, alphaMask, lighting);
                using SKShader shader = SKShader.CreateLinearGradient(new SKPoint(0f, FaceGradientTop * scale), new SKPoint(0f, FaceGradientBottom * scale), colors, stops, SKShaderTileMode.Clamp);
                using SKPaint paint = new SKPaint
                {
                    Shader = shader,
                    ImageFilter = maskedLighting,
                    IsAntialias = true,
                };
                canvas.DrawPath(outline, paint);
            });
        }

        /// <summary>
        /// Example: bounds at left 10.3 and top 50.6, 100.2 wide and 40.1 high, with margin 4, give
        /// origin (6, 46) and a 110 × 50 surface. The snapshot is stored with its origin, so
        /// DrawLayer puts it back in canvas coordinates.
        /// </summary>
        private void AddLayer(Calque layer, float margin, System.Action<SKCanvas> paint)
        {
            SKRect bounds = Chemin.Bounds;
            float pad = MathF.Ceiling(margin);
            int width = System.Math.Max(1, (int)MathF.Ceiling(bounds.Width + 2f * pad));
            int height = System.Math.Max(1, (int)MathF.Ceiling(bounds.Height + 2f * pad));
            // The origin is floored to whole pixels, so the snapshot lines up with the pixel grid
            // when it is drawn back.
            SKPoint origin = new SKPoint(MathF.Floor(bounds.Left - pad), MathF.Floor(bounds.Top - pad));
            using SKSurface surface = SKSurface.Create(new SKImageInfo(width + 1, height + 1, SKColorType.Rgba8888, SKAlphaType.Premul));
            surface.Canvas.Clear(SKColors.Transparent);
            surface.Canvas.Translate(-origin.X, -origin.Y);
            paint(surface.Canvas);
            images[(int)layer] = surface.Snapshot();
            offsets[(int)layer] = origin;
        }

        private static SKPoint3 LightDirection(float azimuth, float elevation)
        {
            // Converts degrees to a unit direction vector. For example, elevation 38° gives a z of
            // sin 38° ≈ 0.62.
            float azimuthRadians = azimuth * (float)System.Math.PI / 180f;
            float elevationRadians = elevation * (float)System.Math.PI / 180f;
            return new SKPoint3(MathF.Cos(azimuthRadians) * MathF.Cos(elevationRadians), MathF.Sin(azimuthRadians) * MathF.Cos(elevationRadians), MathF.Sin(elevationRadians));
        }
    }
}
