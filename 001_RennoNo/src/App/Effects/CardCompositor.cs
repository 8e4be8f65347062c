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
    private static readonly SKColor[] Ors = [new(251, 231, 168), new(217, 164, 69), new(143, 92, 29), new(233, 190, 98), new(168, 111, 38), new(243, 208, 124), new(156, 100, 32), new(226, 176, 87), new(134, 84, 26), new(239, 198, 110), new(154, 101, 34), new(224, 172, 80)];
    private static readonly float[] PositionsDesOrs = [0, .06f, .13f, .21f, .30f, .40f, .50f, .60f, .70f, .80f, .90f, 1f];
    private static readonly SKColor[] Charbons = [new(0x21, 0x1B, 0x15), new(0x12, 0x0F, 0x0C), new(0x09, 0x07, 0x06)];
    private static readonly float[] PositionsDesCharbons = [0f, .45f, 1f];
    private static readonly SKColor Eclat = new(255, 243, 210), Lueur = new(240, 196, 99), Coeur = new(201, 147, 63), Encoche = new(29, 16, 5), Reflet = new(255, 240, 196, 140), Ombre = new(0, 0, 0, 140);
    public const int TierCount = 3; public const float LowFilterValue = 0.72f, HighFilterValue = 0.85f;

    private const float MargeHors = 1.15f;
    private const float FloutePanneau = 2.6f;
    private readonly Stopwatch chronoDeComposition = new();
    private readonly List<ZoneTile>?[] zonesDuBord = new List<ZoneTile>?[4];
    private readonly List<ZoneTile>?[] zonesDesColonnes = new List<ZoneTile>?[2];
    private readonly List<(SKImage Image, SKRect Zone, CoteDUneCarte Cote)> verres = [];
    private readonly List<(SKImage Image, SKRect Zone, CoteDUneCarte Cote)> voiles = [];
    private readonly ColumnCache?[] colonnes = new ColumnCache?[2];
    private readonly List<(SKImage Image, SKRect Zone)>?[] voilesReplies = new List<(SKImage, SKRect)>?[2];
    private readonly int[] numeros = [-1, -1];
    private readonly Stopwatch chronoDuVoile = new();
    private (float w, float h, float cx, float k) bordSignature;
    private (float w, float h, float cx, float horizon, int s, SizedImage? f, float k) sceneSignature;
    private (float w, float h, int s, int v, float k) voileSignature;
    private bool bordValide, sceneValide, voileValide;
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

    public void Paint(SKCanvas g, ShutterLayout h, float i, bool j) => this.PaintWithState(g, h, i, j, ColumnTransition.Repos);

    public void PaintWithState(SKCanvas g, ShutterLayout h, float i, bool j, ColumnTransition k)
    {
        ArgumentNullException.ThrowIfNull(g); ArgumentNullException.ThrowIfNull(h);
        if (h.Vide || !float.IsFinite(i) || i <= 0) return;
        var l = this.fond; var m = (h.Largeur, h.Hauteur, h.Centre, i); var n = (h.Largeur, h.Hauteur, h.Centre, h.Horizon, h.SignatureDesCartes, l, i);
        var bordChange = !this.bordValide || !m.Equals(this.bordSignature);
        if (bordChange || !this.sceneValide || !n.Equals(this.sceneSignature))
        {
            this.chronoDeComposition.Start();
            try
            {
                if (bordChange)
                { this.ViderColonnes(); this.ViderBord(); this.ComposerBord(h, i); this.bordSignature = m; this.bordValide = true; this.CompositionsDuBord++; }
                this.SuivreLesNumeros(k, !bordChange);
                this.ViderScene();
                this.ComposerScene(h, i, l);
                this.sceneSignature = n; this.sceneValide = true; this.Compositions++;
            }
            finally { this.chronoDeComposition.Stop(); }
        }
        var o = (h.Largeur, h.Hauteur, h.SignatureDesLignes, h.Voiles.Count, i);
        if (!this.voileValide || !o.Equals(this.voileSignature)) { this.ViderVoiles(); this.chronoDuVoile.Start(); try { this.ComposerVoiles(h, i); this.CompositionsDuVoile++; } finally { this.chronoDuVoile.Stop(); } this.voileSignature = o; this.voileValide = true; }
        for (int r = 0; r < 2; r++)
            if (Sortie(k, r) >= 1) { this.LibererColonne(r); if (Ouverture(k, Cote(r)) >= 1) this.LibererVoileReplie(r); }
        using SKColorFilter? p = j ? LampRenderer.CreateSaturationFilter(1f, LowFilterValue, HighFilterValue, 1f) : null;
        foreach (var (o2, q, s) in this.verres) if (!this.SeRetaille(k, Indice(s))) DessinerVerre(g, o2, q, OpaciteDesVerres(k, Indice(s)), p);
        for (int v = 0; v < this.colonnes.Length; v++) { var w = this.colonnes[v]; if (w != null && !this.SeRetaille(k, v)) foreach (var (o2, q) in w.Verres) DessinerVerre(g, o2, q, OuvertureSortante(k, v), p); }
        for (int x = 0; x < this.colonnes.Length; x++) if (this.SeRetaille(k, x)) this.CroiserLesVerres(g, x, OuvertureDuCote(k, x), p);
        foreach (var (A, B, b) in this.voiles) if (this.voilesReplies[Indice(b)] is null) DessinerEnFondu(g, A, B, OpaciteDesVerres(k, Indice(b)));
        for (int y = 0; y < this.voilesReplies.Length; y++) { var z = this.voilesReplies[y]; if (z != null) this.CroiserLesVoiles(g, y, z, OpaciteDesColonnes(k, y)); }
        using var F = new SKPaint { ColorFilter = p };
        for (int I = 0; I < this.zonesDuBord.Length; I++) this.DessinerVolet(g, (SensDuVolet)I, k, F, p);
        var J = Math.Max(k.NumeroGauche, k.NumeroDroite); if (J > this.dernierMouvement) this.dernierMouvement = J;
    }

    public void Dispose() { this.ViderBord(); this.ViderScene(); this.ViderVoiles(); this.ViderColonnes(); }
    private static double Ouverture(ColumnTransition g, CoteDUneCarte h) => h == CoteDUneCarte.Gauche ? g.Gauche : h == CoteDUneCarte.Droite ? g.Droite : 1;
    private static double Sortie(ColumnTransition g, int h) => h == 0 ? g.SortieGauche : g.SortieDroite;
    private static double OuvertureSortante(ColumnTransition g, int h) => g.SideOf(Cote(h)).OuvertureSortante;
    private static int Indice(CoteDUneCarte g) => g == CoteDUneCarte.Gauche ? 0 : 1;
    private static CoteDUneCarte Cote(int g) => g == 0 ? CoteDUneCarte.Gauche : CoteDUneCarte.Droite;
    private static MouvementDUneColonne Nature(ColumnTransition g, int h) => h == 0 ? g.NatureGauche : g.NatureDroite;
    private static bool Repli(ColumnTransition g, int h) => h == 0 ? g.RepliGauche : g.RepliDroite;
    private static double OpaciteDesColonnes(ColumnTransition g, int h) => Nature(g, h) switch { MouvementDUneColonne.Apparait => Ouverture(g, Cote(h)), MouvementDUneColonne.Aucun => 1, MouvementDUneColonne.SeRetire or MouvementDUneColonne.CedeSaPlace => 1 - OuvertureSortante(g, h), _ => Sortie(g, h) };
    private static double OpaciteDesVerres(ColumnTransition g, int h) => Nature(g, h) is MouvementDUneColonne.Retaille ? 1 : Ouverture(g, Cote(h));
    private static double OuvertureDuCote(ColumnTransition g, int h) => h == 0 ? g.Gauche : g.Droite;
    private bool SeRetaille(ColumnTransition g, int h) => Nature(g, h) is MouvementDUneColonne.Retaille && this.colonnes[h] is not null;
    private static byte Alpha(double g) => (byte)Math.Round(Math.Clamp(g, 0, 1) * 255);
    private static void DessinerEnFondu(SKCanvas g, SKImage h, SKRect i, double j) { if (j <= 0) return; if (j >= 1) { g.DrawImage(h, i.Left, i.Top); return; } using var k = new SKPaint { Color = SKColors.White.WithAlpha(Alpha(j)) }; g.DrawImage(h, i.Left, i.Top, k); }

    /// <summary>Ne jamais ajouter les alphas séparément : 8 bits d'entrée peuvent saturer l'image masquée à 255 et effacer le décor.</summary>
    public static (byte Image, byte Masque) SplitAlpha(double g, double h) { var a = Alpha(g); var j = Math.Min(a, Alpha(g * Math.Clamp(h, 0, 1))); return ((byte)(a - j), j); }
    private static void Croiser(SKCanvas g, SKRect h, double i, Action<SKPaint> j, Action<SKPaint> k, float l, SKColorFilter? filtre)
    {
        if (h.IsEmpty) return;
        var (m, n) = SplitAlpha(l, i); g.SaveLayer(h, null);
        try { using var f = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(m) }; j(f); using var o = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(n), BlendMode = SKBlendMode.Plus }; k(o); }
        finally { g.Restore(); }
    }
    private static SKRect Englober(IEnumerable<SKRect> g) { var h = SKRect.Empty; foreach (var r in g) h = h.IsEmpty ? r : SKRect.Union(h, r); return h; }
    private void CroiserLesVerres(SKCanvas g, int h, double i, SKColorFilter? filtre)
    {
        var k = Cote(h); var nouveaux = this.verres.Where(v => v.Cote == k).Select(v => (v.Image, v.Zone)).ToList(); var anciens = this.colonnes[h]?.Verres ?? [];
        Croiser(g, Englober(anciens.Select(v => v.Zone).Concat(nouveaux.Select(v => v.Zone))), i, a => anciens.ForEach(v => g.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, a)), a => nouveaux.ForEach(v => g.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, a)), 0.65f, filtre);
    }
    private void CroiserLesVoiles(SKCanvas g, int h, List<(SKImage Image, SKRect Zone)> anciens, double i)
    {
        var k = Cote(h); var nouveaux = this.voiles.Where(v => v.Cote == k).Select(v => (v.Image, v.Zone)).ToList();
        Croiser(g, Englober(anciens.Select(v => v.Zone).Concat(nouveaux.Select(v => v.Zone))), i, a => anciens.ForEach(v => g.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, a)), a => nouveaux.ForEach(v => g.DrawImage(v.Image, v.Zone.Left, v.Zone.Top, a)), 1f, filtre: null);
    }
    private static CoteDUneCarte CoteDuVerre(GlowStyle g) => g.Plein > g.Vide ? CoteDUneCarte.Droite : CoteDUneCarte.Gauche;
    private static void DessinerVerre(SKCanvas g, SKImage h, SKRect i, double j, SKColorFilter? filtre) { if (j <= 0) return; using var k = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(0.65f * j)) }; g.DrawImage(h, i.Left, i.Top, k); }
    private void DessinerVolet(SKCanvas g, SensDuVolet h, ColumnTransition i, SKPaint j, SKColorFilter? filtre)
    {
        var l = h switch { SensDuVolet.Gauche => CoteDUneCarte.Gauche, SensDuVolet.Droite => CoteDUneCarte.Droite, _ => CoteDUneCarte.Aucune };
        var m = this.zonesDuBord[(int)h];
        var n = l == CoteDUneCarte.Gauche ? 0 : 1;
        var bord = l == CoteDUneCarte.Aucune ? null : this.zonesDesColonnes[n];
        var colonne = l == CoteDUneCarte.Aucune ? null : this.colonnes[n];
        if (l != CoteDUneCarte.Aucune && bord != null && colonne != null && this.SeRetaille(i, n))
        {
            Croiser(g, Englober(colonne.Zones.Select(v => v.Destination).Concat(bord.Select(v => v.Destination))), OuvertureDuCote(i, n), a => DessinerZones(g, colonne.Zones, a), a => DessinerZones(g, bord, a), 1f, filtre);
            return;
        }
        var o = l == CoteDUneCarte.Aucune ? 1 : OpaciteDesVerres(i, n);
        if (m != null && (bord == null || o < 1)) DessinerZones(g, m, j);
        if (colonne != null)
        {
            var q = OuvertureSortante(i, n);
            var r = q > 0 && Nature(i, n) is MouvementDUneColonne.SeRetire or MouvementDUneColonne.CedeSaPlace;
            if (r) DessinerZonesEnOuverture(g, colonne.Zones, l, q, i.Fondu, filtre);
            else if (q > 0) { using var u = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(q)) }; DessinerZones(g, colonne.Zones, u); }
        }
        if (bord == null) return;
        if (o >= 1) { DessinerZones(g, bord, j); return; }
        DessinerZonesEnOuverture(g, bord, l, o, i.Fondu, filtre);
    }
    private static void DessinerZonesEnOuverture(SKCanvas g, List<ZoneTile> h, CoteDUneCarte i, double j, bool k, SKColorFilter? filtre) { if (j <= 0) return; using var l = new SKPaint { ColorFilter = filtre, Color = SKColors.White.WithAlpha(Alpha(ColumnAnimator.ClampedProgress(j, k))) }; g.Save(); if (!k && h.Count > 0) { var m = h.Min(v => v.Destination.Left); var n = h.Max(v => v.Destination.Right); var o = h.Min(v => v.Destination.Top); var p = h.Max(v => v.Destination.Bottom); var q = (float)ColumnAnimator.EaseOutCubic(j) * (n - m); g.ClipRect(i == CoteDUneCarte.Gauche ? new SKRect(m, o, m + q, p) : new SKRect(n - q, o, n, p), SKClipOperation.Intersect, false); } DessinerZones(g, h, l); g.Restore(); }

    private static void DessinerZones(SKCanvas g, List<ZoneTile> h, SKPaint i)
    {
        foreach (var j in h) g.DrawImage(j.Image, j.Source, j.Destination, i);
    }
    private static int Arrondir(float g) => (int)MathF.Round(g);

    private static SKImageFilter CreerRelief(float g)
    {
        var h = MargeHors * g; var i = FloutePanneau * g;
        using var c = SKColorFilter.CreateBlendMode(SKColors.Black, SKBlendMode.SrcIn);
        using var a = SKImageFilter.CreateColorFilter(c);
        using var b = SKImageFilter.CreateBlur(h, h, a);
        using var e = SKImageFilter.CreateDistantLitSpecular(Direction(305f, 40f), Eclat, i, 1.05f, 20, b);
        using var n = SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, a, e);
        using var d = SKImageFilter.CreateDistantLitDiffuse(Direction(305f, 48f), SKColors.White, i, 1.12f, b);
        using var j = SKImageFilter.CreateBlendMode(SKBlendMode.Multiply, d, null);
        using var k = SKImageFilter.CreateArithmetic(0, 1, .9f, 0, true, n, j);
        return SKImageFilter.CreateBlendMode(SKBlendMode.SrcIn, a, k);
    }
    private static SKPoint3 Direction(float g, float h) { float i = g * MathF.PI / 180, j = h * MathF.PI / 180; return new(MathF.Cos(i) * MathF.Cos(j), MathF.Sin(i) * MathF.Cos(j), MathF.Sin(j)); }
    private static SKPaint CreerPeintureDuMetal(ShutterLayout g, float h)
    {
        using var a = SKShader.CreateLinearGradient(new SKPoint(g.Largeur * h, 0), new SKPoint(0, g.Hauteur * h), Ors, PositionsDesOrs, SKShaderTileMode.Mirror);
        using var b = CreerRelief(h); return new SKPaint { Shader = a, ImageFilter = b, IsAntialias = true };
    }

    private void ComposerBord(ShutterLayout h, float i)
    {
        using var peinture = CreerPeintureDuMetal(h, i);
        foreach (var j in h.Volets)
            this.zonesDuBord[(int)j.Sens] = Decouper(j, j.OrDuBord, j.ZonesDuBord, i, peinture, ref this.octetsDuBord);
    }
    private void ComposerScene(ShutterLayout h, float i, SizedImage? fond)
    {
        if (fond is not null) foreach (var z in h.Verres) if (GlowRenderer.ComposeGlowImage(fond.Image, fond.Taille, z, h.Largeur, h.Hauteur, i) is { } p) { this.verres.Add((p.Item1, p.Item2, CoteDuVerre(z))); this.octetsDeLaScene += (long)p.Item1.Width * p.Item1.Height * 4; }
        using var j = CreerPeintureDuMetal(h, i);
        foreach (var k in new[] { SensDuVolet.Gauche, SensDuVolet.Droite })
        { var v = h.GetShutter(k); this.zonesDesColonnes[(int)k] = v.AUneColonne ? Decouper(v, v.Outlines, v.Zones, i, j, ref this.octetsDeLaScene) : null; }
    }
    private static List<ZoneTile> Decouper(ShutterGeometry g, IReadOnlyList<SKPoint[]> h, IReadOnlyList<SKRect> i, float j, SKPaint k, ref long l)
    {
        var m = new List<ZoneTile>(i.Count); using var c = new SKPath { FillType = SKPathFillType.Winding }; foreach (var p in h) c.AddPoly(p, true); c.Transform(SKMatrix.CreateScale(j, j));
        foreach (var r in i)
        {
            var z = new SKRectI(Arrondir(r.Left * j), Arrondir(r.Top * j), Arrondir(r.Right * j), Arrondir(r.Bottom * j));
            if (z.Width <= 0 || z.Height <= 0) continue;
            var u = new SKImageInfo(z.Width + 6, z.Height + 6, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var s = SKSurface.Create(u); var t = s.Canvas; t.Clear(SKColors.Transparent);
            t.Translate(3 - z.Left, 3 - z.Top); t.DrawPath(c, k);
            t.Scale(j); DessinerDetails(t, g);
            var a = s.Snapshot(); m.Add(new ZoneTile(a, new SKRect(3, 3, 3 + z.Width, 3 + z.Height), new SKRect(z.Left, z.Top, z.Right, z.Bottom)));
            l += (long)u.Width * u.Height * 4;
        }
        return m;
    }
    private void SuivreLesNumeros(ColumnTransition g, bool h)
    {
        for (int i = 0; i < 2; i++)
        {
            var j = i == 0 ? g.NumeroGauche : g.NumeroDroite;
            if (j == this.numeros[i]) continue;
            this.numeros[i] = j;
            if (!h) continue;
            var k = Cote(i);
            var m = Nature(g, i) == MouvementDUneColonne.CedeSaPlace && this.colonnes[i] != null;
            if (Repli(g, i) && (!m || this.voilesReplies[i] == null)) this.ReplierVoile(i, k);
            if (!(Sortie(g, i) >= 1 || m))
            {
                this.LibererColonne(i);
                if (this.zonesDesColonnes[i] is { } y)
                {
                    var gg = this.verres.Where(v => v.Cote == k).Select(v => (v.Image, v.Zone)).ToList();
                    this.verres.RemoveAll(v => v.Cote == k);
                    this.zonesDesColonnes[i] = null; var bg = new ColumnCache(y, gg);
                    this.octetsDesColonnes += bg.Octets; this.colonnes[i] = bg;
                }
            }
        }
    }
    private void ReplierVoile(int g, CoteDUneCarte h)
    {
        this.LibererVoileReplie(g);
        var voile = this.voiles.Where(v => v.Cote == h).Select(v => (v.Image, v.Zone)).ToList();
        this.voiles.RemoveAll(v => v.Cote == h);
        this.voilesReplies[g] = voile;
        var octets = voile.Sum(v => (long)v.Image.Width * v.Image.Height * 4);
        this.octetsDesVoilesReplies += octets; this.octetsDesVoiles -= octets; this.voileValide = false;
    }
    private void LibererVoileReplie(int g)
    {
        var d = this.voilesReplies[g]; if (d == null) return;
        foreach (var v in d) { var im = v.Image; this.octetsDesVoilesReplies -= (long)im.Width * im.Height * 4; im.Dispose(); }
        this.voilesReplies[g] = null;
    }
    private void LibererColonne(int g)
    {
        var d = this.colonnes[g]; if (d == null) return;
        this.octetsDesColonnes -= d.Octets; d.DisposeImages();
        this.colonnes[g] = null;
    }
    private void ViderColonnes() { this.LibererColonne(0); this.LibererColonne(1); this.LibererVoileReplie(0); this.LibererVoileReplie(1); }
    private void ViderBord()
    {
        for (int i = 0; i < this.zonesDuBord.Length; i++)
        {
            foreach (var (o, m, f) in this.zonesDuBord[i] ?? [])
                o.Dispose();
            this.zonesDuBord[i] = null;
        }
        this.octetsDuBord = 0; this.bordValide = false;
    }
    private void ViderScene()
    {
        for (int i = 0; i < this.zonesDesColonnes.Length; i++)
        {
            foreach (var (o, m, f) in this.zonesDesColonnes[i] ?? [])
                o.Dispose();
            this.zonesDesColonnes[i] = null;
        }
        foreach (var (o, m, f) in this.verres) o.Dispose();
        this.verres.Clear();
        this.octetsDeLaScene = 0; this.sceneValide = false;
    }
    private void ComposerVoiles(ShutterLayout h, float i)
    {
        foreach (var v in h.Voiles)
        {
            if (RenderConstants.RenderShape(v, h.Largeur, h.Hauteur, i) is { } p) { this.voiles.Add((p.Item1, p.Item2, v.Cote)); this.octetsDesVoiles += (long)p.Item1.Width * p.Item1.Height * 4; }
        }
    }
    private void ViderVoiles()
    {
        foreach (var (o, m, f) in this.voiles) o.Dispose();
        this.voiles.Clear();
        this.octetsDesVoiles = 0; this.voileValide = false;
    }

    private sealed record ZoneTile(SKImage Image, SKRect Source, SKRect Destination);

    private sealed class ColumnCache(List<ZoneTile> zones, List<(SKImage Image, SKRect Zone)> verres)
    {
        public List<ZoneTile> Zones { get; } = zones; public List<(SKImage Image, SKRect Zone)> Verres { get; } = verres;
        public long Octets => this.Zones.Sum(z => (long)z.Image.Width * z.Image.Height * 4) + this.Verres.Sum(v => (long)v.Image.Width * v.Image.Height * 4);
        public void DisposeImages() { foreach (var z in this.Zones) z.Image.Dispose(); foreach (var v in this.Verres) v.Image.Dispose(); }
    }
}
