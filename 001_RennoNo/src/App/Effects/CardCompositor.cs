/*
 * Paints a decorative panel of shutters, a cached metallic border, glass glows and veils, and
 * keeps these rasterized layers cached between frames. Expensive layers are rebuilt only when a
 * signature tuple of their inputs changes. When a side's column number changes, the outgoing
 * tiles, glass and veils are moved into per-side caches so they can fade, clip or cross-fade
 * against the new ones. Those caches are released once the transition reports the side finished.
 * Every held image is counted into byte totals for diagnostics, and Dispose releases them all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Localization;
using RennoNo.Effets;
using SkiaSharp;

namespace App.Effects;

/// <summary>Compose une fois les couches du décor derrière les volets puis rejoue cette image pendant les animations du panneau.</summary>
public sealed partial class CardCompositor : IDisposable
{
    /// <summary>
    /// Gradient stops for the metal paint; each colour pairs with the position at the same index,
    /// so both arrays must keep the same length.
    /// </summary>
    private static readonly SKColor[] Ors = [new(251, 231, 168), new(217, 164, 69), new(143, 92, 29), new(233, 190, 98), new(168, 111, 38), new(243, 208, 124), new(156, 100, 32), new(226, 176, 87), new(134, 84, 26), new(239, 198, 110), new(154, 101, 34), new(224, 172, 80)];
    private static readonly float[] PositionsDesOrs = [0, .06f, .13f, .21f, .30f, .40f, .50f, .60f, .70f, .80f, .90f, 1f];
    private static readonly SKColor[] Charbons = [new(0x21, 0x1B, 0x15), new(0x12, 0x0F, 0x0C), new(0x09, 0x07, 0x06)];
    private static readonly float[] PositionsDesCharbons = [0f, .45f, 1f];
    private static readonly SKColor Eclat = new(255, 243, 210), Lueur = new(240, 196, 99), Coeur = new(201, 147, 63), Encoche = new(29, 16, 5), Reflet = new(255, 240, 196, 140), Ombre = new(0, 0, 0, 140);
    /// <summary>
    /// LowFilterValue and HighFilterValue are the two values handed to the lamp saturation filter
    /// in PaintWithState.
    /// </summary>
    public const int TierCount = 3; public const float LowFilterValue = 0.72f, HighFilterValue = 0.85f;

    /// <summary>
    /// Multiplied by the scale to give the blur radius of the relief silhouette.
    /// </summary>
    private const float MargeHors = 1.15f;
    /// <summary>
    /// Multiplied by the scale to give the surface height used by both lights of the relief.
    /// </summary>
    private const float FloutePanneau = 2.6f;
    private readonly Stopwatch chronoDeComposition = new();
    /// <summary>
    /// One tile list per shutter direction, indexed by the SensDuVolet value cast to int;
    /// DessinerVolet walks all four slots.
    /// </summary>
    private readonly List<ZoneTile>?[] zonesDuBord = new List<ZoneTile>?[4];
    /// <summary>
    /// Column tiles for the left and right sides, at index 0 and 1. Rebuilt with the scene, or
    /// moved into colonnes when a column number changes.
    /// </summary>
    private readonly List<ZoneTile>?[] zonesDesColonnes = new List<ZoneTile>?[2];
    /// <summary>
    /// Glass glow images tagged with their side. A side's entries are moved into a ColumnCache when
    /// its column changes.
    /// </summary>
    private readonly List<(SKImage Image, SKRect Zone, CoteDUneCarte Cote)> verres = [];
    private readonly List<(SKImage Image, SKRect Zone, CoteDUneCarte Cote)> voiles = [];
    /// <summary>
    /// Outgoing column tiles and glass per side, kept alive during a transition until Sortie
    /// reaches 1.
    /// </summary>
    private readonly ColumnCache?[] colonnes = new ColumnCache?[2];
    /// <summary>
    /// Veils folded away from a side, cross-faded with the new veils until the side's opening
    /// reaches 1.
    /// </summary>
    private readonly List<(SKImage Image, SKRect Zone)>?[] voilesReplies = new List<(SKImage, SKRect)>?[2];
    /// <summary>
    /// Last column number seen per side; -1 means none yet, so the first real number counts as a
    /// change.
    /// </summary>
    private readonly int[] numeros = [-1, -1];
    private readonly Stopwatch chronoDuVoile = new();
    private (float largeur, float hauteur, float centre, float echelle) bordSignature;
    private (float largeur, float hauteur, float centre, float horizon, int cartes, SizedImage? fond, float echelle) sceneSignature;
    private (float largeur, float hauteur, int lignes, int voiles, float echelle) voileSignature;
    private bool bordValide, sceneValide, voileValide;
    /// <summary>
    /// Highest column number painted so far; it only increases.
    /// </summary>
    private volatile int dernierMouvement = -1;
    private long octetsDuBord, octetsDeLaScene, octetsDesVoiles, octetsDesColonnes, octetsDesVoilesReplies;
    private volatile SizedImage? fond;

    public SizedImage? Fond { get => this.fond; set => this.fond = value; }
    public int Compositions { get; private set; }

    /// <summary>Compositions du bord.</summary>
    public int CompositionsDuBord { get; private set; }
    public double MillisecondesDeComposition => chronoDeComposition.Elapsed.TotalMilliseconds;

    public int DernierMouvementPeint => dernierMouvement;
    /// <summary>Surfaces aujourd'hui gardées par le cache : cartes, verres, volets et fond. Diagnostic anti-fuite.</summary>
    public int ImagesGardees => this.zonesDuBord.Sum(x => x?.Count ?? 0) + this.zonesDesColonnes.Sum(x => x?.Count ?? 0) + this.verres.Count + this.voiles.Count + this.colonnes.Sum(v => v == null ? 0 : v.Zones.Count + v.Verres.Count) + this.voilesReplies.Sum(v => v?.Count ?? 0);
    public int CompositionsDuVoile { get; private set; }
    public double MillisecondesDuVoile => this.chronoDuVoile.Elapsed.TotalMilliseconds;

    /// <summary>Observable par les diagnostics : confirme qu'un changement des colonnes a bien quitté le cache du bord.</summary>
    public bool GardeUneColonneQuiSEfface => this.colonnes[0] != null || this.colonnes[1] != null || this.voilesReplies[0] != null || this.voilesReplies[1] != null;

    /// <summary>Octets retenus par les surfaces en cache.</summary>
    public long OctetsGardes => this.octetsDuBord + this.octetsDeLaScene + this.octetsDesVoiles + this.octetsDesColonnes + this.octetsDesVoilesReplies;

    public void Paint(SKCanvas canvas, ShutterLayout volets, float echelle, bool lampe) => this.PaintWithState(canvas, volets, echelle, lampe, ColumnTransition.Repos);

    public void PaintWithState(SKCanvas canvas, ShutterLayout volets, float echelle, bool lampe, ColumnTransition transition)
    {
        ArgumentNullException.ThrowIfNull(canvas); ArgumentNullException.ThrowIfNull(volets);
        if (volets.Vide || !float.IsFinite(echelle) || echelle <= 0) return;
        // The volatile background is read once so that the signature and the composition use the
        // same value.
        var fond = this.fond; var signatureDuBord = (volets.Largeur, volets.Hauteur, volets.Centre, echelle); var signatureDeLaScene = (volets.Largeur, volets.Hauteur, volets.Centre, volets.Horizon, volets.SignatureDesCartes, fond, echelle);
        // A border change forces a scene rebuild too, since the scene depends on the same geometry
        // and scale.
        var bordChange = !this.bordValide || !signatureDuBord.Equals(this.bordSignature);
        if (bordChange || !this.sceneValide || !signatureDeLaScene.Equals(this.sceneSignature))
        {
            this.chronoDeComposition.Start();
            try
            {
                if (bordChange)
                { this.ViderColonnes(); this.ViderBord(); this.ComposerBord(volets, echelle); this.bordSignature = signatureDuBord; this.bordValide = true; this.CompositionsDuBord++; }
                // Must run before ViderScene: it moves the current column tiles and glass out of
                // the scene lists, so clearing the scene does not dispose them. When the border
                // changed, it only records the numbers.
                this.SuivreLesNumeros(transition, !bordChange);
                this.ViderScene();
                this.ComposerScene(volets, echelle, fond);
                this.sceneSignature = signatureDeLaScene; this.sceneValide = true; this.Compositions++;
            }
            finally { this.chronoDeComposition.Stop(); }
        }
        // Veils have their own signature. A fold inside SuivreLesNumeros clears voileValide, which
        // forces this block to rebuild the veils within the same call.
        var signatureDesVoiles = (volets.Largeur, volets.Hauteur, volets.SignatureDesLignes, volets.Voiles.Count, echelle);
        if (!this.voileValide || !signatureDesVoiles.Equals(this.voileSignature)) { this.ViderVoiles(); this.chronoDuVoile.Start(); try { this.ComposerVoiles(volets, echelle); this.CompositionsDuVoile++; } finally { this.chronoDuVoile.Stop(); } this.voileSignature = signatureDesVoiles; this.voileValide = true; }
        // Once a side's exit reaches 1, its outgoing column is freed. Its folded veils are freed
        // only when that side's opening has also reached 1.
        for (int colonne = 0; colonne < 2; colonne++)
            if (Sortie(transition, colonne) >= 1) { this.LibererColonne(colonne); if (Ouverture(transition, Cote(colonne)) >= 1) this.LibererVoileReplie(colonne); }
        using SKColorFilter? filtre = lampe ? LampRenderer.CreateSaturationFilter(1f, LowFilterValue, HighFilterValue, 1f) : null;
        // Draw order is glass, then veils, then shutters. A resizing side's glass is skipped here
        // because it is cross-faded just below.
        foreach (var (image, zone, cote) in this.verres) if (!this.SeRetaille(transition, Indice(cote))) DessinerVerre(canvas, image, zone, OpaciteDesVerres(transition, Indice(cote)), filtre);
        for (int colonne = 0; colonne < this.colonnes.Length; colonne++) { var cache = this.colonnes[colonne]; if (cache != null && !this.SeRetaille(transition, colonne)) foreach (var (image, zone) in cache.Verres) DessinerVerre(canvas, image, zone, OuvertureSortante(transition, colonne), filtre); }
        for (int colonne = 0; colonne < this.colonnes.Length; colonne++) if (this.SeRetaille(transition, colonne)) this.CroiserLesVerres(canvas, colonne, OuvertureDuCote(transition, colonne), filtre);
        // A side that holds folded veils draws its current veils only through the cross-fade that
        // follows.
        foreach (var (image, zone, cote) in this.voiles) if (this.voilesReplies[Indice(cote)] is null) DessinerEnFondu(canvas, image, zone, OpaciteDesVerres(transition, Indice(cote)));
        for (int colonne = 0; colonne < this.voilesReplies.Length; colonne++) { var anciens = this.voilesReplies[colonne]; if (anciens != null) this.CroiserLesVoiles(canvas, colonne, anciens, OpaciteDesColonnes(transition, colonne)); }
        using var peinture = new SKPaint { ColorFilter = filtre };
        // SensDuVolet values 0 to 3 index zonesDuBord directly.
        for (int volet = 0; volet < this.zonesDuBord.Length; volet++) this.DessinerVolet(canvas, (SensDuVolet)volet, transition, peinture, filtre);
        var mouvement = Math.Max(transition.NumeroGauche, transition.NumeroDroite); if (mouvement > this.dernierMouvement) this.dernierMouvement = mouvement;
    }

    /// <summary>
    /// Releases every cached image and resets the byte counters that the Vider methods clear.
    /// </summary>
    public void Dispose() { this.ViderBord(); this.ViderScene(); this.ViderVoiles(); this.ViderColonnes(); }
    /// <summary>
    /// CoteDUneCarte.Aucune has no progress of its own, so it is treated as fully open.
    /// </summary>
    private static double Ouverture(ColumnTransition transition, CoteDUneCarte cote) => cote == CoteDUneCarte.Gauche ? transition.Gauche : cote == CoteDUneCarte.Droite ? transition.Droite : 1;
    private static double Sortie(ColumnTransition transition, int colonne) => colonne == 0 ? transition.SortieGauche : transition.SortieDroite;
    private static double OuvertureSortante(ColumnTransition transition, int colonne) => transition.SideOf(Cote(colonne)).OuvertureSortante;
    private static int Indice(CoteDUneCarte cote) => cote == CoteDUneCarte.Gauche ? 0 : 1;
    private static CoteDUneCarte Cote(int colonne) => colonne == 0 ? CoteDUneCarte.Gauche : CoteDUneCarte.Droite;
    private static MouvementDUneColonne Nature(ColumnTransition transition, int colonne) => colonne == 0 ? transition.NatureGauche : transition.NatureDroite;
    private static bool Repli(ColumnTransition transition, int colonne) => colonne == 0 ? transition.RepliGauche : transition.RepliDroite;
    /// <summary>
    /// Appearing columns fade in with the opening, withdrawing ones fade out as 1 minus the
    /// outgoing opening, and any other movement follows the exit progress.
    /// </summary>
    private static double OpaciteDesColonnes(ColumnTransition transition, int colonne) => Nature(transition, colonne) switch { MouvementDUneColonne.Apparait => Ouverture(transition, Cote(colonne)), MouvementDUneColonne.Aucun => 1, MouvementDUneColonne.SeRetire or MouvementDUneColonne.CedeSaPlace => 1 - OuvertureSortante(transition, colonne), _ => Sortie(transition, colonne) };
    /// <summary>
    /// A resizing side keeps its glass opaque because the old and new glass are cross-faded
    /// instead.
    /// </summary>
    private static double OpaciteDesVerres(ColumnTransition transition, int colonne) => Nature(transition, colonne) is MouvementDUneColonne.Retaille ? 1 : Ouverture(transition, Cote(colonne));
    private static double OuvertureDuCote(ColumnTransition transition, int colonne) => colonne == 0 ? transition.Gauche : transition.Droite;
    /// <summary>
    /// A resize is only handled as such when an outgoing cache exists to cross-fade from.
    /// </summary>
    private bool SeRetaille(ColumnTransition transition, int colonne) => Nature(transition, colonne) is MouvementDUneColonne.Retaille && this.colonnes[colonne] is not null;
    /// <summary>
    /// Clamps to [0, 1] and rounds, for example 0.65 gives round(165.75) = 166.
    /// </summary>
    private static byte Alpha(double opacite) => (byte)Math.Round(Math.Clamp(opacite, 0, 1) * 255);
    /// <summary>
    /// Skips drawing at zero opacity and draws without a paint at full opacity.
    /// </summary>
    private static void DessinerEnFondu(SKCanvas canvas, SKImage image, SKRect zone, double opacite) { if (opacite <= 0) return; if (opacite >= 1) { canvas.DrawImage(image, zone.Left, zone.Top); return; } using var peinture = new SKPaint { Color = SKColors.White.WithAlpha(Alpha(opacite)) }; canvas.DrawImage(image, zone.Left, zone.Top, peinture); }

    /// <summary>Ne jamais ajouter les alphas séparément : 8 bits d'entrée peuvent saturer l'image masquée à 255 et effacer le décor.</summary>
    public static (byte Image, byte Masque) SplitAlpha(double opacite, double part) { var total = Alpha(opacite); var masque = Math.Min(total, Alpha(opacite * Math.Clamp(part, 0, 1))); return ((byte)(total - masque), masque); }
    /// <summary>
    /// Cross-fades old and new drawings inside one layer bounded by zone. The new drawing is added
    /// with Plus at the masked share from SplitAlpha. With opacity 0.65 and part 0.5, total is 166
    /// and the new share is Alpha(0.325) = 83, so old and new each get 83 and their sum never
    /// exceeds 166.
    /// </summary>
    private static void Croiser(SKCanvas canvas, SKRect zone, double part, Action<SKPaint> dessinerLesAnciens, Action<SKPaint> dessinerLesNouveaux, float opacite, SKColorFilter? filtre)
    {
        // An empty bound would give an empty layer, so nothing is drawn.
        if (zone.IsEmpty) return;
        var (alphaDesAnciens, alphaDesNouveaux) = SplitAlpha(opacite, part); canvas.SaveLayer(zone, null);
        try { using var peintureDesAnciens = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(alphaDesAnciens) }; dessinerLesAnciens(peintureDesAnciens); using var peintureDesNouveaux = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(alphaDesNouveaux), BlendMode = SKBlendMode.Plus }; dessinerLesNouveaux(peintureDesNouveaux); }
        finally { canvas.Restore(); }
    }
    /// <summary>
    /// Starts from the first rect rather than from an empty one, so the union is not stretched to
    /// include the origin.
    /// </summary>
    private static SKRect Englober(IEnumerable<SKRect> zones) { var union = SKRect.Empty; foreach (var zone in zones) union = union.IsEmpty ? zone : SKRect.Union(union, zone); return union; }
    private void CroiserLesVerres(SKCanvas canvas, int colonne, double part, SKColorFilter? filtre)
    {
        // New glass comes from the live list and old glass from the side's cache, an empty list if
        // there is none. Both are drawn at the same 0.65 ceiling as DessinerVerre.
        var cote = Cote(colonne); var nouveaux = this.verres.Where(v => v.Cote == cote).Select(v => (v.Image, v.Zone)).ToList(); var anciens = this.colonnes[colonne]?.Verres ?? [];
        Croiser(canvas, Englober(anciens.Select(v => v.Zone).Concat(nouveaux.Select(v => v.Zone))), part, peinture => anciens.ForEach(v => canvas.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, peinture)), peinture => nouveaux.ForEach(v => canvas.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, peinture)), 0.65f, filtre);
    }
    private void CroiserLesVoiles(SKCanvas canvas, int colonne, List<(SKImage Image, SKRect Zone)> anciens, double part)
    {
        var cote = Cote(colonne); var nouveaux = this.voiles.Where(v => v.Cote == cote).Select(v => (v.Image, v.Zone)).ToList();
        Croiser(canvas, Englober(anciens.Select(v => v.Zone).Concat(nouveaux.Select(v => v.Zone))), part, peinture => anciens.ForEach(v => canvas.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, peinture)), peinture => nouveaux.ForEach(v => canvas.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, peinture)), 1f, filtre: null);
    }
    /// <summary>
    /// Ties between Plein and Vide go to the left side.
    /// </summary>
    private static CoteDUneCarte CoteDuVerre(GlowStyle verre) => verre.Plein > verre.Vide ? CoteDUneCarte.Droite : CoteDUneCarte.Gauche;
    /// <summary>
    /// Glass never exceeds 65% alpha, so at opacity 0.5 the alpha is round(0.325 × 255) = 83.
    /// </summary>
    private static void DessinerVerre(SKCanvas canvas, SKImage image, SKRect zone, double opacite, SKColorFilter? filtre) { if (opacite <= 0) return; using var peinture = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(0.65f * opacite)) }; canvas.DrawImage(image, zone.Left, zone.Top, peinture); }
    private void DessinerVolet(SKCanvas canvas, SensDuVolet sens, ColumnTransition transition, SKPaint peinture, SKColorFilter? filtre)
    {
        // Only the left and right shutters have columns; the other directions map to Aucune and
        // draw just their border tiles.
        var cote = sens switch { SensDuVolet.Gauche => CoteDUneCarte.Gauche, SensDuVolet.Droite => CoteDUneCarte.Droite, _ => CoteDUneCarte.Aucune };
        var zones = this.zonesDuBord[(int)sens];
        var indice = cote == CoteDUneCarte.Gauche ? 0 : 1;
        var bord = cote == CoteDUneCarte.Aucune ? null : this.zonesDesColonnes[indice];
        var colonne = cote == CoteDUneCarte.Aucune ? null : this.colonnes[indice];
        // A resize cross-fades the cached old column tiles into the new ones, driven by the side's
        // opening, and skips the normal path.
        if (cote != CoteDUneCarte.Aucune && bord != null && colonne != null && this.SeRetaille(transition, indice))
        {
            Croiser(canvas, Englober(colonne.Zones.Select(v => v.Destination).Concat(bord.Select(v => v.Destination))), OuvertureDuCote(transition, indice), calque => DessinerZones(canvas, colonne.Zones, calque), calque => DessinerZones(canvas, bord, calque), 1f, filtre);
            return;
        }
        // The border tile under a column is drawn only while that column is not fully opaque, so
        // it shows through a partial reveal.
        var opacite = cote == CoteDUneCarte.Aucune ? 1 : OpaciteDesVerres(transition, indice);
        if (zones != null && (bord == null || opacite < 1)) DessinerZones(canvas, zones, peinture);
        if (colonne != null)
        {
            var ouverture = OuvertureSortante(transition, indice);
            // The `is A or B` pattern binds tighter than &&, so this checks a positive opening
            // together with either withdrawing movement.
            var seRetire = ouverture > 0 && Nature(transition, indice) is MouvementDUneColonne.SeRetire or MouvementDUneColonne.CedeSaPlace;
            // Withdrawing columns shrink through the clipped reveal; other outgoing columns simply
            // fade with the outgoing opening.
            if (seRetire) DessinerZonesEnOuverture(canvas, colonne.Zones, cote, ouverture, transition.Fondu, filtre);
            else if (ouverture > 0) { using var peintureSortante = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(ouverture)) }; DessinerZones(canvas, colonne.Zones, peintureSortante); }
        }
        if (bord == null) return;
        if (opacite >= 1) { DessinerZones(canvas, bord, peinture); return; }
        DessinerZonesEnOuverture(canvas, bord, cote, opacite, transition.Fondu, filtre);
    }
    /// <summary>
    /// Without fondu, clips the tiles to a strip whose width is EaseOutCubic(ouverture) times their
    /// joint bounds width. The strip is anchored at the left edge for the left side and at the
    /// right edge otherwise. Save and Restore confine the clip to these tiles.
    /// </summary>
    private static void DessinerZonesEnOuverture(SKCanvas canvas, List<ZoneTile> zones, CoteDUneCarte cote, double ouverture, bool fondu, SKColorFilter? filtre) { if (ouverture <= 0) return; using var peinture = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(ColumnAnimator.ClampedProgress(ouverture, fondu))) }; canvas.Save(); if (!fondu && zones.Count > 0) { var gauche = zones.Min(v => v.Destination.Left); var droite = zones.Max(v => v.Destination.Right); var haut = zones.Min(v => v.Destination.Top); var bas = zones.Max(v => v.Destination.Bottom); var largeur = (float)ColumnAnimator.EaseOutCubic(ouverture) * (droite - gauche); canvas.ClipRect(cote == CoteDUneCarte.Gauche ? new SKRect(gauche, haut, gauche + largeur, bas) : new SKRect(droite - largeur, haut, droite, bas), SKClipOperation.Intersect, false); } DessinerZones(canvas, zones, peinture); canvas.Restore(); }

    private static void DessinerZones(SKCanvas canvas, List<ZoneTile> zones, SKPaint peinture)
    {
        foreach (var zone in zones) canvas.DrawImage(zone.Image, zone.Source, zone.Destination, peinture);
    }
    private static int Arrondir(float valeur) => (int)MathF.Round(valeur);

    private static SKImageFilter CreerRelief(float echelle)
    {
        // At scale 2 the blur radius is 2.3 and the lighting surface height is 5.2.
        var flou = MargeHors * echelle; var relief = FloutePanneau * echelle;
        // SrcIn with black keeps only the shape's alpha, giving a black silhouette for the lights
        // to read as a height map.
        using var noir = SKColorFilter.CreateBlendMode(SKColors.Black, SKBlendMode.SrcIn);
        using var silhouette = SKImageFilter.CreateColorFilter(noir);
        using var silhouetteFloue = SKImageFilter.CreateBlur(flou, flou, silhouette);
        // The highlight is lit from the blurred silhouette and then clipped back inside the sharp
        // shape.
        using var speculaire = SKImageFilter.CreateDistantLitSpecular(Direction(305f, 40f), Eclat, relief, 1.05f, 20, silhouetteFloue);
        using var eclatDansLaForme = SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, silhouette, speculaire);
        using var diffuse = SKImageFilter.CreateDistantLitDiffuse(Direction(305f, 48f), SKColors.White, relief, 1.12f, silhouetteFloue);
        // A null foreground makes the source paint itself the second operand, so the gold gradient
        // is multiplied by the diffuse light.
        using var ombrage = SKImageFilter.CreateBlendMode(SKBlendMode.Multiply, diffuse, null);
        // Sums the highlight and the shaded fill with weights 1 and 0.9, with no product or
        // constant term.
        using var lumiere = SKImageFilter.CreateArithmetic(0, 1, .9f, 0, true, eclatDansLaForme, ombrage);
        // A final SrcIn keeps the lighting inside the sharp silhouette so the blur does not spill
        // outside it.
        return SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, silhouette, lumiere);
    }
    /// <summary>
    /// Converts degrees to a unit light vector; azimuth 305 and elevation 40 give about (0.44,
    /// -0.63, 0.64).
    /// </summary>
    private static SKPoint3 Direction(float azimut, float elevation) { float azimutEnRadians = azimut * MathF.PI / 180, elevationEnRadians = elevation * MathF.PI / 180; return new(MathF.Cos(azimutEnRadians) * MathF.Cos(elevationEnRadians), MathF.Sin(azimutEnRadians) * MathF.Cos(elevationEnRadians), MathF.Sin(elevationEnRadians)); }
    private static SKPaint CreerPeintureDuMetal(ShutterLayout volets, float echelle)
    {
        // The gradient runs diagonally from the top-right to the bottom-left corner of the scaled
        // panel and mirrors beyond it.
        using var degrade = SKShader.CreateLinearGradient(new SKPoint(volets.Largeur * echelle, 0), new SKPoint(0, volets.Hauteur * echelle), Ors, PositionsDesOrs, SKShaderTileMode.Mirror);
        using var relief = CreerRelief(echelle); return new SKPaint { Shader = degrade, ImageFilter = relief, IsAntialias = true };
    }

    private void ComposerBord(ShutterLayout volets, float echelle)
    {
        using var peinture = CreerPeintureDuMetal(volets, echelle);
        foreach (var volet in volets.Volets)
            this.zonesDuBord[(int)volet.Sens] = Decouper(volet, volet.OrDuBord, volet.ZonesDuBord, echelle, peinture, ref this.octetsDuBord);
    }
    private void ComposerScene(ShutterLayout volets, float echelle, SizedImage? fond)
    {
        // Glass is built only when a background exists. Bytes are counted at 4 per pixel.
        if (fond is not null) foreach (var verre in volets.Verres) if (GlowRenderer.ComposeGlowImage(fond.Image, fond.Taille, verre, volets.Largeur, volets.Hauteur, echelle) is { } compose) { this.verres.Add((compose.Item1, compose.Item2, CoteDuVerre(verre))); this.octetsDeLaScene += (long)compose.Item1.Width * compose.Item1.Height * 4; }
        using var peinture = CreerPeintureDuMetal(volets, echelle);
        foreach (var sens in new[] { SensDuVolet.Gauche, SensDuVolet.Droite })
        { var volet = volets.GetShutter(sens); this.zonesDesColonnes[(int)sens] = volet.AUneColonne ? Decouper(volet, volet.Outlines, volet.Zones, echelle, peinture, ref this.octetsDeLaScene) : null; }
    }
    /// <summary>
    /// Rasterizes the filled contour path into one image per zone, so that each paint later only
    /// blits tiles.
    /// </summary>
    private static List<ZoneTile> Decouper(ShutterGeometry volet, IReadOnlyList<SKPoint[]> contours, IReadOnlyList<SKRect> zones, float echelle, SKPaint peinture, ref long octets)
    {
        // All contours form one winding-filled path, scaled once to pixels.
        var tuiles = new List<ZoneTile>(zones.Count); using var chemin = new SKPath { FillType = SKPathFillType.Winding }; foreach (var contour in contours) chemin.AddPoly(contour, true); chemin.Transform(SKMatrix.CreateScale(echelle, echelle));
        foreach (var zone in zones)
        {
            // Zone (10,20)-(60,40) at scale 2 becomes pixel rect (20,40)-(120,80), 100 by 40;
            // empty rounded rects are skipped.
            var place = new SKRectI(Arrondir(zone.Left * echelle), Arrondir(zone.Top * echelle), Arrondir(zone.Right * echelle), Arrondir(zone.Bottom * echelle));
            if (place.Width <= 0 || place.Height <= 0) continue;
            // A 3-pixel margin on each side, 106 by 46 here, lets blur and lighting at the tile
            // edges see the neighbouring shape. Only the inner rect is used as Source.
            var info = new SKImageInfo(place.Width + 6, place.Height + 6, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info); var canvas = surface.Canvas; canvas.Clear(SKColors.Transparent);
            // The translation maps the tile's pixel corner to (3,3), so (20,40) lands at the
            // margin corner.
            canvas.Translate(3 - place.Left, 3 - place.Top); canvas.DrawPath(chemin, peinture);
            // The path is already in pixels, so the scale is applied only after it, for the
            // details drawn in layout units.
            canvas.Scale(echelle); DessinerDetails(canvas, volet);
            var image = surface.Snapshot(); tuiles.Add(new ZoneTile(image, new SKRect(3, 3, 3 + place.Width, 3 + place.Height), new SKRect(place.Left, place.Top, place.Right, place.Bottom)));
            // Counts the full surface including margins: 106 × 46 × 4 = 19504 bytes in the
            // example.
            octets += (long)info.Width * info.Height * 4;
        }
        return tuiles;
    }
    private void SuivreLesNumeros(ColumnTransition transition, bool bordInchange)
    {
        for (int i = 0; i < 2; i++)
        {
            var numero = i == 0 ? transition.NumeroGauche : transition.NumeroDroite;
            // An unchanged number means no new transition started for this side.
            if (numero == this.numeros[i]) continue;
            this.numeros[i] = numero;
            // After a border change, the caches were already dropped and the old tiles no longer
            // match, so only the number is recorded.
            if (!bordInchange) continue;
            var cote = Cote(i);
            // A side that cedes its place while still holding a cache keeps that cache as the
            // outgoing column.
            var cedeSaPlace = Nature(transition, i) == MouvementDUneColonne.CedeSaPlace && this.colonnes[i] != null;
            // Veils are folded on a fold request, unless a ceding side already holds folded veils.
            if (Repli(transition, i) && (!cedeSaPlace || this.voilesReplies[i] == null)) this.ReplierVoile(i, cote);
            // A side whose exit already reached 1 needs no outgoing copy. A ceding side keeps its
            // existing cache.
            if (!(Sortie(transition, i) >= 1 || cedeSaPlace))
            {
                this.LibererColonne(i);
                if (this.zonesDesColonnes[i] is { } zones)
                {
                    var verresDuCote = this.verres.Where(v => v.Cote == cote).Select(v => (v.Image, v.Zone)).ToList();
                    // Removing these entries moves their ownership to the cache, so ViderScene,
                    // which runs next, does not dispose them.
                    this.verres.RemoveAll(v => v.Cote == cote);
                    this.zonesDesColonnes[i] = null; var cache = new ColumnCache(zones, verresDuCote);
                    // octetsDeLaScene is not reduced here because ViderScene sets it to zero right
                    // after.
                    this.octetsDesColonnes += cache.Octets; this.colonnes[i] = cache;
                }
            }
        }
    }
    private void ReplierVoile(int colonne, CoteDUneCarte cote)
    {
        this.LibererVoileReplie(colonne);
        // This side's veils move to the folded list, and the byte totals follow them.
        var voile = this.voiles.Where(v => v.Cote == cote).Select(v => (v.Image, v.Zone)).ToList();
        this.voiles.RemoveAll(v => v.Cote == cote);
        this.voilesReplies[colonne] = voile;
        var octets = voile.Sum(v => (long)v.Image.Width * v.Image.Height * 4);
        // Invalidating the veils makes the current paint rebuild them for the new layout.
        this.octetsDesVoilesReplies += octets; this.octetsDesVoiles -= octets; this.voileValide = false;
    }
    private void LibererVoileReplie(int colonne)
    {
        var voiles = this.voilesReplies[colonne]; if (voiles == null) return;
        foreach (var v in voiles) { var image = v.Image; this.octetsDesVoilesReplies -= (long)image.Width * image.Height * 4; image.Dispose(); }
        this.voilesReplies[colonne] = null;
    }
    private void LibererColonne(int colonne)
    {
        // A missing cache is a no-op, so releasing a side twice is harmless.
        var cache = this.colonnes[colonne]; if (cache == null) return;
        this.octetsDesColonnes -= cache.Octets; cache.DisposeImages();
        this.colonnes[colonne] = null;
    }
    private void ViderColonnes() { this.LibererColonne(0); this.LibererColonne(1); this.LibererVoileReplie(0); this.LibererVoileReplie(1); }
    private void ViderBord()
    {
        for (int i = 0; i < this.zonesDuBord.Length; i++)
        {
            foreach (var (image, source, destination) in this.zonesDuBord[i] ?? [])
                image.Dispose();
            this.zonesDuBord[i] = null;
        }
        // A zero byte count and a false validity flag force a full rebuild on the next paint.
        this.octetsDuBord = 0; this.bordValide = false;
    }
    private void ViderScene()
    {
        for (int i = 0; i < this.zonesDesColonnes.Length; i++)
        {
            foreach (var (image, source, destination) in this.zonesDesColonnes[i] ?? [])
                image.Dispose();
            this.zonesDesColonnes[i] = null;
        }
        foreach (var (image, zone, cote) in this.verres) image.Dispose();
        this.verres.Clear();
        // The scene byte counter is reset to zero, as with the border.
        this.octetsDeLaScene = 0; this.sceneValide = false;
    }
    private void ComposerVoiles(ShutterLayout volets, float echelle)
    {
        foreach (var carte in volets.Voiles)
        {
            // Shapes that return no image are skipped. Each kept veil is tagged with its card's
            // side.
            if (RenderConstants.RenderShape(carte, volets.Largeur, volets.Hauteur, echelle) is { } compose) { this.voiles.Add((compose.Item1, compose.Item2, carte.Cote)); this.octetsDesVoiles += (long)compose.Item1.Width * compose.Item1.Height * 4; }
        }
    }
    private void ViderVoiles()
    {
        foreach (var (image, zone, cote) in this.voiles) image.Dispose();
        this.voiles.Clear();
        this.octetsDesVoiles = 0; this.voileValide = false;
    }

    /// <summary>
    /// Image holds the padded raster, Source its inner rect without the margin, and Destination the
    /// target rect in canvas pixels.
    /// </summary>
    private sealed record ZoneTile(SKImage Image, SKRect Source, SKRect Destination);

    /// <summary>
    /// Takes ownership of the tiles and glass handed to it; DisposeImages frees them all.
    /// </summary>
    private sealed class ColumnCache(List<ZoneTile> zones, List<(SKImage Image, SKRect Zone)> verres)
    {
        public List<ZoneTile> Zones { get; } = zones; public List<(SKImage Image, SKRect Zone)> Verres { get; } = verres;
        /// <summary>
        /// Recomputed from image sizes on each read, at 4 bytes per pixel.
        /// </summary>
        public long Octets => this.Zones.Sum(z => (long)z.Image.Width * z.Image.Height * 4) + this.Verres.Sum(v => (long)v.Image.Width * v.Image.Height * 4);
        public void DisposeImages() { foreach (var z in this.Zones) z.Image.Dispose(); foreach (var v in this.Verres) v.Image.Dispose(); }
    }
}
