/*
 * Scales a source logo to a square side and paints it with SkiaSharp in one of several aspects,
 * with blurred glows, a heart, a wave and a focus mark. Preparer scales the source and pre-blurs
 * one glow image per entry of Lueurs, keeping the result until the side changes. The static
 * Dessiner then paints from that preparation, either one aspect or a cross-fade of two. Callers
 * get a side from CoteEnPixels, call Preparer, then pass the preparation to Dessiner. The painter
 * owns the source and the current preparation, and Dispose releases both.
 */
using SkiaSharp;

namespace RennoNo.Controls.Rendara;

public sealed partial class PeintreDeLEmblemeDuRendara : IDisposable
{
    public const double CoteDuLogo = 210;
    public const double CoeurAuRepos = 1.65;
    public const double CoeurSurvole = 1.90;
    public const double ZoomSurvole = 1.05;
    public const double CoeurApaise = 90d / 255d;
    public const double OrApaise = 0.55;
    public const double ForceAuPlein = 1.6;
    public const double LueurAuPlein = 1.0;
    public const double LueurDeLOr = 0.75;
    public const double DepartDeLOnde = 105;
    public const double ArriveeDeLOnde = 146;
    public const double TraitDeLOndeAuDepart = 5;
    public const double TraitDeLOndeALArrivee = 1.5;
    public const double FlouDeLOnde = 7;
    public const double ForceDuHaloDeLOnde = 0.8;
    public const double FlouDuHaloInterieur = 5.6000000000000005;
    public const double ForceDuHaloInterieur = 0.6;
    /// <summary>
    /// Index into Lueurs of the full glow (radius 24), which eclat fades in over the rest and hover
    /// glows.
    /// </summary>
    private const int LueurDuPlein = 4;
    /// <summary>
    /// Glow blur radii in logo units, by rank: 0 rest, 1 hover, 2 soothed gold, 3 grey inner halo,
    /// 4 full glow.
    /// </summary>
    private static readonly double[] Lueurs = [12, 17, 4, 3, 24];
    public static readonly SKColor Or = AnneauDuRendara.Or;
    private static readonly SKColor EncreDuFocus = new SKColor(0x0A, 0x05, 0x03);
    private readonly SKImage _source;
    /// <summary>
    /// Cached preparation for the last requested side, replaced and released by Preparer when the
    /// side changes.
    /// </summary>
    private PreparationDeLEmblemeDuRendara? _preparation;

    public PeintreDeLEmblemeDuRendara(SKImage source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>
    /// Counts how many preparations were actually built; cache hits do not increment it.
    /// </summary>
    public int Preparations { get; private set; }

    /// <summary>
    /// The side is CoteDuLogo times the pixel scale, rounded up and clamped: a scale of 1.5 gives
    /// 315, a scale of 0 gives 1, and huge scales stop at 4096.
    /// </summary>
    public static int CoteEnPixels(double uniteEnPixels)
        => Math.Clamp((int)Math.Ceiling(CoteDuLogo * uniteEnPixels), 1, 4096);

    /// <summary>Le logo redimensionné à <paramref name="cote"/> pixels et ses lueurs floutées,
    /// préparés une fois et gardés tant que la taille ne change pas.</summary>
    public PreparationDeLEmblemeDuRendara Preparer(int cote)
    {
        var preparation = _preparation;
        // Cache hit: the same side reuses the scaled logo and glows without any new allocation.
        if (preparation is not null && preparation.Cote == cote)
        {
            return preparation;
        }

        SKImage logo;
        using (var bitmap = new SKBitmap(new SKImageInfo(cote, cote, SKColorType.Rgba8888, SKAlphaType.Premul)))
        {
            using (var pixels = bitmap.PeekPixels())
            {
                // The source is scaled straight into the bitmap's pixel memory, and a failed scale
                // throws before anything is cached.
                if (!_source.ScalePixels(pixels, SKFilterQuality.High))
                {
                    throw new InvalidOperationException($"Impossible de redimensionner le logo du rendara en {cote} pixels.");
                }
            }

            logo = SKImage.FromBitmap(bitmap);
        }

        // facteur converts logo units to pixels at this side, and demi is half the side rounded
        // up, never below 1. Glows are rendered at this half resolution: a side of 210 gives
        // facteur 1 and demi 105.
        var facteur = cote / CoteDuLogo;
        var demi = Math.Max(1, (cote + 1) / 2);

        var lueurs = new SKImage[Lueurs.Length];
        var marges = new int[Lueurs.Length];
        for (var i = 0; i < Lueurs.Length; i++)
        {
            // The radius is scaled to the half-resolution canvas, so for side 210 and radius 12 it
            // is 12 × 1 × 105 / 210 = 6.
            var rayon = (float)(Lueurs[i] * facteur * demi / cote);
            // A margin of three blur radii keeps the blur from being clipped at the edges: a
            // radius of 6 gives 18, so the surface is 105 + 36 = 141 pixels.
            var marge = (int)MathF.Ceiling(3 * rayon);
            var info = new SKImageInfo(
                demi + 2 * marge,
                demi + 2 * marge,
                SKColorType.Rgba8888,
                SKAlphaType.Premul);
            using var surface = SKSurface.Create(info)
                ?? throw new InvalidOperationException($"Impossible de peindre la lueur du rendara en {info.Width} pixels.");
            surface.Canvas.Clear(SKColors.Transparent);

            using var flou = SKImageFilter.CreateBlur(rayon, rayon);
            // SrcIn with white turns the logo into a white silhouette that keeps its alpha, so the
            // glow can be tinted to any colour when it is drawn.
            using var encre = SKColorFilter.CreateBlendMode(SKColors.White, SKBlendMode.SrcIn);
            using var papier = new SKPaint
            {
                ImageFilter = flou,
                ColorFilter = encre,
                FilterQuality = SKFilterQuality.Medium,
            };
            surface.Canvas.DrawImage(logo, new SKRect(marge, marge, marge + demi, marge + demi), papier);

            lueurs[i] = surface.Snapshot();
            marges[i] = marge;
        }

        // The new preparation is stored before the previous one is released. Liberer returns at
        // once on the first call, when there is nothing to release.
        _preparation = new PreparationDeLEmblemeDuRendara(cote, logo, demi, lueurs, marges);
        Liberer(preparation);
        Preparations++;
        return _preparation;
    }

    /// <summary>Peint l'emblème du Rendara centré en <paramref name="centre"/>, le logo occupant
    /// <paramref name="unite"/> fois <see cref="CoteDuLogo"/> pixels, dans l'aspect — et le
    /// fondu entre deux aspects — qu'indique <paramref name="image"/>.</summary>
    public static void Dessiner(
        SKCanvas canvas,
        SKPoint centre,
        float unite,
        PreparationDeLEmblemeDuRendara preparation,
        ImageDeLEmblemeDuRendara image)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // A non-positive unit paints nothing, not even the focus mark.
        if (unite <= 0)
        {
            return;
        }

        // A cross-fade needs a previous aspect that differs from the current one and an unfinished
        // passage. At Passage 0.3 the old aspect is drawn at 0.7 and the new one at 0.3 over it.
        if (image.Avant is { } avant && avant != image.Logo && image.Passage < 1f)
        {
            // Un aspect en remplace un autre : l'ancien reste peint, en retrait et sous le
            // nouveau.
            PeindreEnCouche(canvas, centre, unite, preparation, image with { Logo = avant }, 1f - image.Passage);
            PeindreEnCouche(canvas, centre, unite, preparation, image, image.Passage);
        }
        else
        {
            PeindreLAspect(canvas, centre, unite, preparation, image);
        }

        // The focus mark is drawn last, above both faded layers.
        if (image.Focus)
        {
            PeindreLeFocus(canvas, centre, unite);
        }
    }

    private static void PeindreLAspect(
        SKCanvas canvas,
        SKPoint centre,
        float unite,
        PreparationDeLEmblemeDuRendara preparation,
        ImageDeLEmblemeDuRendara image)
    {
        PeindreLeCoeur(canvas, centre, unite, image);

        // Without a preparation only the heart and the wave are drawn.
        if (preparation is not null)
        {
            PeindreLeLogo(canvas, centre, unite, preparation, image);
        }

        // L'onde passe par-dessus le logo, dans l'aspect or seulement.
        if (image.Logo == AspectDuLogo.Or && image.Onde is >= 0f and < 1f)
        {
            PeindreLOnde(canvas, centre, unite, image.Onde);
        }
    }

    private static void PeindreEnCouche(
        SKCanvas canvas,
        SKPoint centre,
        float unite,
        PreparationDeLEmblemeDuRendara preparation,
        ImageDeLEmblemeDuRendara image,
        double opacite)
    {
        // Opacities up to 0.004 would round to an alpha of at most 1, so the layer is skipped.
        if (opacite <= 0.004)
        {
            return;
        }

        // The layer extends CoteDuLogo × unite on each side of the centre, twice the logo side,
        // which leaves room for glows around the hover-enlarged box.
        var marge = (float)(CoteDuLogo * unite);
        using var fondu = new SKPaint { Color = SKColors.White.WithAlpha(Octet(opacite)) };
        // The whole aspect is drawn into one layer and composited at the given alpha on Restore,
        // so overlapping glows and body fade together instead of stacking their transparencies.
        canvas.SaveLayer(
            new SKRect(centre.X - marge, centre.Y - marge, centre.X + marge, centre.Y + marge),
            fondu);
        PeindreLAspect(canvas, centre, unite, preparation, image);
        canvas.Restore();
    }

    /// <summary>La matrice du blason effacé : le rendara gris, fondu sur l'anneau.</summary>
    public static float[] MatriceDuGris()
        =>
        [
            0.15158379f, 0.5099376f, 0.051478602f, 0, -0.07499999f,
            0.15158379f, 0.5099376f, 0.051478602f, 0, -0.07499999f,
            0.15158379f, 0.5099376f, 0.051478602f, 0, -0.07499999f,
            0,           0,          0,            1, 0,
        ];

    /// <summary>La matrice de l'ombre du logo : l'encre du Rendara, un peu terne, posée à
    /// plat.</summary>
    public static float[] MatriceDeLOmbre()
    {
        // A 3×3 RGB mix, scaled by force into the RGB part of a 4×5 colour matrix.
        float[] encre =
        [
            0.48845f, 0.46475f, 0.0468000f,
            0.13845f, 0.81474996f, 0.0468000f,
            0.13845f, 0.46475f, 0.39679998f,
        ];
        const float force = 0.176f;
        float[] matrice = new float[20];
        for (var ligne = 0; ligne < 3; ligne++)
        {
            for (var colonne = 0; colonne < 3; colonne++)
            {
                // Row-major 4×5 layout: entry (row, column) sits at row × 5 + column, and column 4
                // holds the constant offset.
                matrice[ligne * 5 + colonne] = encre[ligne * 3 + colonne] * force;
            }
            matrice[ligne * 5 + 4] = -0.050000012f;
        }

        // Index 18 is the alpha row's alpha coefficient (3 × 5 + 3), so alpha is kept. Every other
        // alpha entry stays zero.
        matrice[18] = 1;
        return matrice;
    }

    private static void PeindreLeLogo(
        SKCanvas canvas,
        SKPoint centre,
        float unite,
        PreparationDeLEmblemeDuRendara preparation,
        ImageDeLEmblemeDuRendara image)
    {
        // Le logo et ses lueurs ne sont préparés qu'une fois par taille : le survol ne change
        // ici que la boîte, et l'aspect que les opacités.
        var demiCote = (float)(CoteDuLogo * unite * (1 + (ZoomSurvole - 1) * image.Survol));
        var boite = new SKRect(
            centre.X - demiCote / 2, centre.Y - demiCote / 2,
            centre.X + demiCote / 2, centre.Y + demiCote / 2);

        switch (image.Logo)
        {
            case AspectDuLogo.Or:
                // La lueur au repos cède à celle du survol, et toutes deux à la pleine lueur
                // de l'éclat.
                var eclat = Math.Clamp(image.Eclat, 0f, 1f);
                PeindreUneLueur(canvas, boite, preparation, rang: 0, Or, LueurDeLOr * (1 - image.Survol) * (1 - eclat));
                PeindreUneLueur(canvas, boite, preparation, rang: 1, Or, LueurDeLOr * image.Survol * (1 - eclat));
                PeindreUneLueur(canvas, boite, preparation, rang: LueurDuPlein, Or, LueurAuPlein * eclat);
                PeindreLeCorps(canvas, boite, preparation, matrice: null, opacite: 1);
                break;

            case AspectDuLogo.Grise:
                PeindreUneLueur(canvas, boite, preparation, rang: 3, SKColors.Black, ForceDuHaloInterieur);
                PeindreLeCorps(canvas, boite, preparation, MatriceDuGris(), opacite: 1);
                break;

            case AspectDuLogo.OrApaise:
                // L'ombre du blason, une lueur d'or apaisée, puis le blason or en retrait.
                PeindreLeCorps(canvas, boite, preparation, MatriceDeLOmbre(), opacite: 1);
                // The soothed glow uses OrApaise squared, 0.3025, dimmer than the gold body drawn
                // over it at 0.55.
                PeindreUneLueur(canvas, boite, preparation, rang: 2, Or, OrApaise * OrApaise);
                PeindreLeCorps(canvas, boite, preparation, matrice: null, OrApaise);
                break;

            // Any other aspect shows only the shadow body, with no glow.
            default:
                PeindreLeCorps(canvas, boite, preparation, MatriceDeLOmbre(), opacite: 1);
                break;
        }
    }

    /// <summary>Une lueur du logo, teinte de <paramref name="couleur"/> à l'opacité
    /// <paramref name="force"/>. Sous un seuil d'opacité négligeable, elle n'est pas peinte
    /// du tout.</summary>
    private static void PeindreUneLueur(
        SKCanvas canvas,
        SKRect boite,
        PreparationDeLEmblemeDuRendara preparation,
        int rang,
        SKColor couleur,
        double force)
    {
        if (force <= 0.004)
        {
            return;
        }

        // Glow margins were measured on the half-resolution canvas and are rescaled to the box. A
        // margin of 18 with demi 105 and a 210-pixel box becomes 36.
        var marge = preparation.Marges[rang] * boite.Width / preparation.Demi;
        var etendue = new SKRect(
            boite.Left - marge, boite.Top - marge,
            boite.Right + marge, boite.Bottom + marge);

        // SrcIn recolours the white silhouette to couleur while keeping the blur's alpha. The
        // paint's alpha then applies force.
        using var fondu = SKColorFilter.CreateBlendMode(couleur, SKBlendMode.SrcIn);
        using var haloDeNuit = new SKPaint
        {
            ColorFilter = fondu,
            Color = SKColors.White.WithAlpha(Octet(force)),
            FilterQuality = SKFilterQuality.Low,
        };
        canvas.DrawImage(preparation.Lueurs[rang], etendue, haloDeNuit);
    }

    /// <summary>Le gris, l'or ou l'encre du rendara, à <paramref name="opacite"/>. Sans matrice
    /// (null), les pixels du logo sont peints tels quels.</summary>
    private static void PeindreLeCorps(
        SKCanvas canvas,
        SKRect boite,
        PreparationDeLEmblemeDuRendara preparation,
        float[]? matrice,
        double opacite)
    {
        // A null matrix gives a null colour filter, so the logo pixels pass through unchanged.
        using var fondu = matrice is null ? null : SKColorFilter.CreateColorMatrix(matrice);
        using var peinture = new SKPaint
        {
            ColorFilter = fondu,
            Color = SKColors.White.WithAlpha(Octet(opacite)),
            FilterQuality = SKFilterQuality.Medium,
        };

        canvas.DrawImage(preparation.Logo, boite, peinture);
    }

    /// <summary>
    /// Clamps to [0, 1] and rounds to a byte: 0.55 gives 140, and 1.2 gives 255.
    /// </summary>
    private static byte Octet(double opacite) => (byte)Math.Round(Math.Clamp(opacite, 0, 1) * 255);

    /// <summary>
    /// Releases the preparation's images, not the preparation object itself. Callers must drop the
    /// reference afterwards.
    /// </summary>
    private static void Liberer(PreparationDeLEmblemeDuRendara? preparation)
    {
        if (preparation is null)
        {
            return;
        }

        preparation.Logo.Dispose();
        foreach (var lueur in preparation.Lueurs)
        {
            lueur.Dispose();
        }
    }

    public void Dispose()
    {
        _source.Dispose();
        Liberer(_preparation);
        // Clearing the cache makes a later Preparer rebuild instead of returning released images.
        _preparation = null;
    }
}
