/*
 * Supports background rendering. RenderShape paints a card's rectangles into a scaled veil image.
 * ImageDecodeCache decodes one background image off-thread and keeps at most one processor copy
 * and one uploaded copy of it. CoverageMask turns an image's alpha into a coarse, dilated grid for
 * hit tests, and LayoutMetrics interpolates sizes from height breakpoints. SleepController moves a
 * window between awake, lightened and asleep from idle time and memory pressure: on sleep it hands
 * the cache and its wake count to the lightening request, and on waking it restarts decoding and
 * asks for a redraw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using RennoNo.Effets;
using Resources;
using SkiaSharp;

namespace App.Effects;

public static class RenderConstants
{
    public const float DimRatio = 0.6f;
    public const float GridCellSize = 8f;
    public const float MarginWidth = 5f;
    public const float BorderWidth = 3f;
    public const float FadeRatio = 0.95f;

    public static readonly SKColor BackgroundColor = new(6, 5, 4);

    /// <summary>
    /// Le voile d'une carte : ses formes, pleines du fond à <see cref="FadeRatio"/>, composées une fois
    /// à l'échelle dans une image de ses bornes.
    /// </summary>
    /// <returns>L'image et sa place à l'échelle ; <c>null</c> pour une carte vide ou hors de la fenêtre.</returns>
    public static (SKImage, SKRect)? RenderShape(CardShapes carte, float largeur, float hauteur, float echelle)
    {
        ArgumentNullException.ThrowIfNull(carte);
        // Shapes outside the window are cut away first. Pixel edges are then floored and ceiled
        // outward so partly covered pixels are kept; e.g. 10.3 to 20.6 at scale 2 gives pixels 20
        // to 42.
        SKRect bornes = SKRect.Intersect(carte.Bornes, new SKRect(0, 0, largeur, hauteur));
        SKRectI place = new((int)Math.Floor(bornes.Left * echelle), (int)Math.Floor(bornes.Top * echelle),
            (int)Math.Ceiling(bornes.Right * echelle), (int)Math.Ceiling(bornes.Bottom * echelle));
        if (carte.Formes.Count == 0 || place.Width <= 0 || place.Height <= 0)
            return null;

        using SKSurface? surface = SKSurface.Create(new SKImageInfo(place.Width, place.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface is null)
            return null;
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Translating before scaling sends a logical point p to p·echelle minus the pixel origin,
        // which matches the floored place.
        canvas.Translate(-place.Left, -place.Top);
        canvas.Scale(echelle);
        using SKPaint voile = new() { IsAntialias = true, Color = BackgroundColor.WithAlpha((byte)Math.Round(255 * FadeRatio)) };
        foreach (SKRect forme in carte.Formes)
            canvas.DrawRect(forme, voile);
        canvas.Flush();
        return (surface.Snapshot(), new SKRect(place.Left, place.Top, place.Right, place.Bottom));
    }
}

/// <summary>
/// Holds the background image in two forms under one lock: a decoded processor copy, and a copy
/// uploaded for a given palier object compared by reference. Decoding runs on the thread pool, or
/// on the caller when nothing is pending. Results are collected lazily by Recuperer on the next
/// locked call.
/// </summary>
public sealed class ImageDecodeCache
{
    private readonly object verrou = new();
    private readonly Func<bool, BackgroundImage> decodeur;
    private readonly Func<SKImage, object, SKImage> versLaCarte;
    /// <summary>
    /// The pending decode task stays set after completion until Recuperer consumes it.
    /// </summary>
    private Task<BackgroundImage?>? decodage;
    private SKImage? imageDecodee;
    private SKImage? imageMontee;
    /// <summary>
    /// This is the key the uploaded image was made for; GetImage reuses imageMontee only when the
    /// same object is passed again.
    /// </summary>
    private object? palierMonte;
    /// <summary>
    /// Holds the secondary image from a decode until TakeFrame hands it out once.
    /// </summary>
    private SizedImage? verreEnAttente;
    /// <summary>
    /// demarre records that a decode was ever started, so only the first decode gets premier =
    /// true; solde records that TakeFrame has been served.
    /// </summary>
    private bool demarre, solde;
    private int decodages, montees, relaches, rendusApresUnDessin;
    private bool endormi;
    private int reveils;

    public ImageDecodeCache(Func<bool, BackgroundImage> decoder, Func<SKImage, object, SKImage> versLaCarte)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(versLaCarte);
        decodeur = decoder;
        this.versLaCarte = versLaCarte;
    }

    /// <summary>
    /// Read without the lock because Decoder increments it with Interlocked outside any lock.
    /// </summary>
    public int Decodages => Volatile.Read(ref decodages);
    public int Montees { get { lock (verrou) return montees; } }
    public int Relaches { get { lock (verrou) return relaches; } }
    public int Reveils { get { lock (verrou) return reveils; } }
    public bool Endormi { get { lock (verrou) return endormi; } }

    public int RendusApresUnDessin { get { lock (verrou) return rendusApresUnDessin; } }

    /// <summary>
    /// An estimate at 4 bytes per pixel, not the actual allocation.
    /// </summary>
    public long OctetsSurLeProcesseur { get { lock (verrou) return TailleEnOctets(imageDecodee); } }
    public long OctetsSurLaCarte { get { lock (verrou) return TailleEnOctets(imageMontee); } }
    public bool EnDecodage { get { lock (verrou) { Task<BackgroundImage?>? task = decodage; return task is not null && !task.IsCompleted; } } }

    /// <summary>
    /// Every call counts as a wake and clears the sleep flag. This happens even when decoding is
    /// skipped because an image is already held or a task is pending.
    /// </summary>
    public void StartDecode()
    {
        lock (verrou)
        {
            endormi = false;
            reveils++;
            if (imageDecodee is not null || imageMontee is not null || decodage is not null)
                return;
            bool premier = !demarre;
            demarre = true;
            decodage = Task.Run(() => Decoder(premier));
        }
    }

    /// <summary>
    /// Works once. Before StartDecode it returns null. Otherwise it waits for any pending decode
    /// and returns the secondary image; later calls return null, and later secondary images are
    /// disposed.
    /// </summary>
    public SizedImage? TakeFrame()
    {
        Task<BackgroundImage?>? task;
        lock (verrou)
        {
            if (solde || !demarre)
                return null;
            task = decodage;
        }
        // The wait happens outside the lock, so other callers can keep using the cache meanwhile.
        Attendre(task, Timeout.InfiniteTimeSpan);
        lock (verrou)
        {
            // Checked again because another thread may have taken the frame during the wait.
            if (solde)
                return null;
            Recuperer();
            solde = true;
            SizedImage? verre = verreEnAttente;
            verreEnAttente = null;
            return verre;
        }
    }

    /// <summary>
    /// Returns the uploaded image for a non-null palier, or the processor image for null. With no
    /// image and no task it decodes synchronously; otherwise it waits at most attente for the task.
    /// A successful upload replaces the previous one and disposes the processor copy, so a later
    /// request with null or another palier needs a fresh decode.
    /// </summary>
    public SKImage? GetImage(object? palier, TimeSpan attente)
    {
        Task<BackgroundImage?>? task;
        bool enAttente;
        lock (verrou)
        {
            if (palier is not null && imageMontee is not null && palier == palierMonte)
                return imageMontee;
            Recuperer();
            if (palier is null && imageDecodee is not null) return imageDecodee;
            task = decodage;
            enAttente = imageDecodee is null && task is null;
        }
        if (enAttente)
        {
            BackgroundImage? valeur = Decoder(false);
            lock (verrou)
                Recevoir(valeur);
        }
        else
        {
            Attendre(task, attente);
        }
        lock (verrou)
        {
            Recuperer();
            if (imageDecodee is null)
                return palier is not null && palier == palierMonte ? imageMontee : null;
            if (palier is null)
            {
                // A processor image was requested, so the uploaded copy is dropped to keep a
                // single copy.
                imageMontee?.Dispose();
                imageMontee = null;
                palierMonte = null;
                return imageDecodee;
            }
            SKImage? image = Monter(imageDecodee, palier);
            // If the upload throws or returns null, the processor image is kept and returned, and
            // the previous upload stays in place.
            if (image is null)
                return imageDecodee;
            imageMontee?.Dispose();
            imageMontee = image;
            palierMonte = palier;
            montees++;
            imageDecodee.Dispose();
            imageDecodee = null;
            return imageMontee;
        }
    }

    public void Suspend()
    {
        lock (verrou)
            Endormir();
    }

    /// <summary>
    /// Suspends only if no StartDecode has happened since the caller read Reveils, and reports
    /// whether it did.
    /// </summary>
    public bool SuspendIfUnchanged(int reveilsConnus)
    {
        lock (verrou)
        {
            if (reveils != reveilsConnus)
                return false;
            Endormir();
            return true;
        }
    }

    private void Endormir()
    {
        // The flag is set even when nothing is held; relaches counts only actual releases.
        endormi = true;
        if (imageMontee is null && imageDecodee is null)
            return;
        Liberer();
        relaches++;
    }

    /// <summary>
    /// While asleep, releases anything loaded since suspension (for example by a GetImage call) and
    /// counts it in rendusApresUnDessin; while awake it does nothing.
    /// </summary>
    public void TrimWhileSleeping()
    {
        lock (verrou)
        {
            if (!endormi || imageMontee is null && imageDecodee is null)
                return;
            Liberer();
            rendusApresUnDessin++;
        }
    }

    private void Liberer()
    {
        imageMontee?.Dispose();
        imageMontee = null;
        palierMonte = null;
        imageDecodee?.Dispose();
        imageDecodee = null;
    }

    public string Describe()
    {
        lock (verrou)
        {
            string etat = "inerte";
            if (imageMontee is not null)
                etat = "affiché";
            else if (imageDecodee is not null)
                etat = "décodé";
            return $"carte {Decodages} déc. {montees} mont. {relaches} rel. {rendusApresUnDessin} ret. {etat}, {(TailleEnOctets(imageMontee) + TailleEnOctets(imageDecodee)) / 1024} Ko";
        }
    }

    private void Recuperer()
    {
        Task<BackgroundImage?>? task = decodage;
        // Only a finished task is consumed. A faulted or cancelled one counts as no result and
        // leaves the images unchanged.
        if (task is not { IsCompleted: true })
            return;
        decodage = null;
        Recevoir(task.IsCompletedSuccessfully ? task.Result : null);
    }

    private void Recevoir(BackgroundImage? valeur)
    {
        if (valeur is null)
            return;
        // The secondary image is kept only if TakeFrame has not been served and none is already
        // waiting; otherwise it is disposed.
        SizedImage? verre = valeur.Verre;
        if (verre is not null)
        {
            if (solde || verreEnAttente is not null)
                verre.Image.Dispose();
            else verreEnAttente = verre;
        }
        // An image already held wins and the newcomer is disposed, so at most one processor copy
        // exists.
        if (imageDecodee is null) imageDecodee = valeur.Image;
        else valeur.Image.Dispose();
    }

    private BackgroundImage? Decoder(bool premier)
    {
        // Every attempt is counted, failed ones included; an exception from the decoder becomes
        // null.
        Interlocked.Increment(ref decodages);
        try
        {
            return decodeur(premier);
        }
        catch (Exception)
        {
        }
        return null;
    }

    private SKImage? Monter(SKImage image, object palier)
    {
        try
        {
            return versLaCarte(image, palier);
        }
        catch (Exception)
        {
        }
        return null;
    }

    private static void Attendre(Task? task, TimeSpan attente)
    {
        // Waits only on a task that is still running. A timeout or a fault simply returns, since
        // Recuperer reads the outcome later.
        if (task is not { IsCompleted: false })
            return;
        try
        {
            task.Wait(attente);
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// E.g. 1920×1080 gives 8 294 400 bytes; the long cast keeps large sizes from overflowing int.
    /// </summary>
    private static long TailleEnOctets(SKImage? image) => image is null ? 0 : (long)image.Width * image.Height * 4;
}

/// <summary>
/// Marks 8-pixel cells that hold any pixel with alpha of at least 64, then grows each marked cell
/// by two cells in every direction.
/// </summary>
public sealed class CoverageMask
{
    public const int CellSize = 8;
    public const int NeighborRadius = 2;
    public const byte AlphaThreshold = 64;
    private readonly bool[] pleines;
    private readonly int colonnes, rangees;

    private CoverageMask(bool[] pleines, int colonnes, int rangees)
    {
        this.pleines = pleines;
        this.colonnes = colonnes;
        this.rangees = rangees;
    }

    public double Couverture
    {
        get
        {
            int pleins = 0;
            foreach (bool plein in pleines)
                if (plein)
                    pleins++;
            // This is the fraction of cells marked after dilation.
            return (double)pleins / pleines.Length;
        }
    }

    public static CoverageMask FromImage(SKImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        SKImageInfo info = new(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using SKBitmap bitmap = new(info);
        if (!image.ReadPixels(info, bitmap.GetPixels(), info.RowBytes, 0, 0))
            throw new InvalidOperationException(StringTable.aIJ());
        // Rounding up makes partial edge cells count: a 100-pixel width gives 13 columns.
        int colonnes = (info.Width + CellSize - 1) / CellSize;
        int rangees = (info.Height + CellSize - 1) / CellSize;
        bool[] pleine = new bool[colonnes * rangees];
        ReadOnlySpan<byte> octets = bitmap.GetPixelSpan();
        for (int y = 0; y < info.Height; y++)
        for (int x = 0; x < info.Width; x++)
            if (octets[(y * info.Width + x) * 4 + 3] >= AlphaThreshold)
                pleine[y / CellSize * colonnes + x / CellSize] = true;
        // Dilation writes into a separate array so newly marked cells don't spread further. Each
        // marked cell sets the 5×5 block around it, clipped at the grid edges.
        bool[] dilate = new bool[pleine.Length];
        for (int rangee = 0; rangee < rangees; rangee++)
        for (int colonne = 0; colonne < colonnes; colonne++)
        {
            if (!pleine[rangee * colonnes + colonne]) continue;
            for (int l = -NeighborRadius; l <= NeighborRadius; l++)
            for (int c = -NeighborRadius; c <= NeighborRadius; c++)
            {
                int yy = rangee + l, xx = colonne + c;
                if (yy >= 0 && yy < rangees && xx >= 0 && xx < colonnes)
                    dilate[yy * colonnes + xx] = true;
            }
        }
        return new CoverageMask(dilate, colonnes, rangees);
    }

    public bool IsCovered(double x, double y)
    {
        double echelle = 5.019607843137255;
        // Coordinates are multiplied by a fixed factor before being mapped to 8-pixel cells.
        // Anything outside the grid, negative values included, is not covered.
        int col = (int)Math.Floor(x * echelle / CellSize), row = (int)Math.Floor(y * echelle / CellSize);
        return col >= 0 && col < colonnes && row >= 0 && row < rangees && pleines[row * colonnes + col];
    }
}

/// <summary>
/// Decides whether rendering is awake, lightened or asleep from how long the window has been
/// without state and from memory pressure, and turns level changes into gestures.
/// </summary>
public sealed class SleepController
{
    private enum Niveau { Eveille, Allege, Endormi }

    /// <summary>
    /// Lightening comes after 5 s without state. Sleep comes after 10 s, and only when the previous
    /// request has settled.
    /// </summary>
    public static readonly TimeSpan LightDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SleepDelay = TimeSpan.FromSeconds(10);
    private readonly TimeProvider horloge;
    /// <summary>
    /// Holds the horloge timestamp at which the stateless spell began; it is null while active, so
    /// becoming active resets the count.
    /// </summary>
    private long? debutImmobilite;
    private Niveau niveauCourant = Niveau.Eveille;

    public SleepController(TimeProvider temps)
    {
        ArgumentNullException.ThrowIfNull(temps);
        horloge = temps;
    }

    /// <summary>La pression sur la mémoire du poste : le rendu s'allège dès qu'elle est haute.</summary>
    public static readonly Func<bool> PressionDeLaMemoire = () =>
    {
        GCMemoryInfo memoire = GC.GetGCMemoryInfo();
        // Returns false when the GC reports no high-load threshold (zero).
        return memoire.HighMemoryLoadThresholdBytes > 0 && memoire.MemoryLoadBytes >= memoire.HighMemoryLoadThresholdBytes;
    };

    /// <summary>
    /// These are null when the TimeProvider-only constructor is used, and Reevaluer then does
    /// nothing.
    /// </summary>
    private readonly Avalonia.Controls.Window? fenetre;
    private readonly EffectScheduler? effets;
    private readonly Func<bool>? dansLeJeu;
    private readonly RennoNo.Controls.AllegementDuRendu? allegement;
    private readonly ImageDecodeCache? reserve;
    private readonly Func<bool>? pression;
    private Avalonia.Threading.DispatcherTimer? minuteur;

    /// <summary>
    /// Le sommeil d'une fenêtre : quand le jeu tourne ou que la fenêtre est réduite ou cachée, le rendu
    /// s'allège, puis s'endort (la réserve du fond se relâche) ; il se réveille au retour.
    /// </summary>
    public SleepController(Avalonia.Controls.Window fenetre, EffectScheduler effets, Func<bool> dansLeJeu,
        RennoNo.Controls.AllegementDuRendu allegement, ImageDecodeCache reserve, Func<bool> pression)
        : this(effets.Temps)
    {
        ArgumentNullException.ThrowIfNull(fenetre);
        ArgumentNullException.ThrowIfNull(dansLeJeu);
        ArgumentNullException.ThrowIfNull(allegement);
        ArgumentNullException.ThrowIfNull(reserve);
        ArgumentNullException.ThrowIfNull(pression);
        this.fenetre = fenetre;
        this.effets = effets;
        this.dansLeJeu = dansLeJeu;
        this.allegement = allegement;
        this.reserve = reserve;
        this.pression = pression;
        fenetre.PropertyChanged += (_, e) =>
        {
            // Re-evaluates whenever the window is minimized, restored, shown or hidden.
            if (e.Property == Avalonia.Controls.Window.WindowStateProperty || e.Property == Avalonia.Visual.IsVisibleProperty)
                Reevaluer();
        };
        // Stops the re-evaluation timer once the window closes.
        fenetre.Closed += (_, _) => minuteur?.Stop();
    }

    /// <summary>Réévalue le sommeil de la fenêtre et fait les gestes qui en découlent.</summary>
    public void Reevaluer()
    {
        if (fenetre is null || allegement is null || reserve is null || dansLeJeu is null || pression is null)
            return;

        bool sansEtat = dansLeJeu() || fenetre.WindowState == Avalonia.Controls.WindowState.Minimized || !fenetre.IsVisible;
        // pret is true only when no lightening request is pending, so sleep waits for the previous
        // request.
        GestesDuSommeil gestes = Evaluate(sansEtat, pression(), !allegement.EnAttente);

        if ((gestes & GestesDuSommeil.Endormir) != 0)
            allegement.Demander(new RennoNo.Controls.DemandeDAllegement(true, reserve, Reevaluer, reserve.Reveils));
        else if ((gestes & GestesDuSommeil.Alleger) != 0)
            allegement.Demander(new RennoNo.Controls.DemandeDAllegement(false, null, Reevaluer));
        if ((gestes & GestesDuSommeil.Reveiller) != 0)
        {
            // Waking restarts the background decode and asks for a redraw.
            reserve.StartDecode();
            effets?.RequestRedraw();
            fenetre.InvalidateVisual();
        }

        // The timer is used once: it is stopped, then restarted with the next deadline, and a
        // deadline already past becomes 1 ms. Removing the handler before adding it keeps a single
        // subscription.
        minuteur?.Stop();
        if (Delai is { } delai)
        {
            minuteur ??= new Avalonia.Threading.DispatcherTimer();
            minuteur.Interval = delai > TimeSpan.Zero ? delai : TimeSpan.FromMilliseconds(1);
            minuteur.Tick -= AuTerme;
            minuteur.Tick += AuTerme;
            minuteur.Start();
        }
    }

    private void AuTerme(object? sender, EventArgs e)
    {
        minuteur?.Stop();
        Reevaluer();
    }

    /// <summary>L'état du sommeil, pour le journal.</summary>
    public string DescribeState()
        => $"sommeil {(Endormi ? "endormi" : Allege ? "allege" : "eveille")}, {Allegements} allegements, {Endormissements} endormissements, {Reveils} reveils";

    public bool Endormi => niveauCourant == Niveau.Endormi;
    public bool Allege => niveauCourant != Niveau.Eveille;
    public int Allegements { get; private set; }
    public int Endormissements { get; private set; }
    public int Reveils { get; private set; }
    public TimeSpan? Delai { get; private set; }

    public TimeSpan? ComputeDelay(TimeSpan ombre, TimeSpan? chrono)
    {
        // Starts from the sleep deadline. ombre counts only while awake and when positive, chrono
        // always counts, and the smallest wins; null means no deadline.
        TimeSpan? prochain = Delai;
        if (niveauCourant == Niveau.Eveille && ombre > TimeSpan.Zero)
            prochain = Min(prochain, ombre);
        if (chrono is { } proche)
            prochain = Min(prochain, proche);
        return prochain;
    }

    public GestesDuSommeil Evaluate(bool sansEtat, bool presse, bool pret)
    {
        // E.g. 7 s without state with pret true: 7 ≥ 5 gives lightened but not asleep, Delai = 10
        // − 7 = 3 s, and coming from awake returns Alleger. At 3 s it stays awake with Delai =
        // min(2 s, 7 s) = 2 s.
        long maintenant = horloge.GetTimestamp();
        if (sansEtat)
            debutImmobilite ??= maintenant;
        else
            debutImmobilite = null;
        TimeSpan immobilite = debutImmobilite is { } ancre ? horloge.GetElapsedTime(ancre, maintenant) : TimeSpan.Zero;
        Niveau niveau = Niveau.Eveille;
        // Memory pressure alone can only lighten; sleep needs both the idle time and pret.
        if (sansEtat && pret && immobilite >= SleepDelay)
            niveau = Niveau.Endormi;
        else if (presse || sansEtat && immobilite >= LightDelay)
            niveau = Niveau.Allege;
        Delai = null;
        if (sansEtat && niveau < Niveau.Allege)
            Delai = LightDelay - immobilite;
        if (sansEtat && pret && niveau < Niveau.Endormi)
            Delai = Min(Delai, SleepDelay - immobilite);
        GestesDuSommeil gestes = GestesDuSommeil.None;
        // Gestures are issued only on transitions. Going up yields Endormir or Alleger, dropping
        // from asleep yields Reveiller, and dropping from lightened to awake yields nothing.
        if (niveau > niveauCourant)
        {
            if (niveau == Niveau.Endormi)
            {
                gestes |= GestesDuSommeil.Endormir;
                Endormissements++;
            }
            else
            {
                gestes |= GestesDuSommeil.Alleger;
                Allegements++;
            }
        }
        else if (niveau < niveauCourant && niveauCourant == Niveau.Endormi)
        {
            gestes |= GestesDuSommeil.Reveiller;
            Reveils++;
        }
        niveauCourant = niveau;
        return gestes;
    }

    /// <summary>
    /// A null a yields b.
    /// </summary>
    private static TimeSpan? Min(TimeSpan? a, TimeSpan b) => a is { } t && t < b ? t : b;
}

/// <summary>
/// Derives layout sizes from the available height through piecewise-linear tables indexed by the
/// Paliers breakpoints.
/// </summary>
public sealed record LayoutMetrics
{
    public const double CompactWidthCap = 520d;
    public const double ExpandedWidthCap = 560d;
    public const double WideBreakpoint = 749d;
    public const double Gutter = 59d;
    public const double ScaleFactor = 0.6275033377837116;

    /// <summary>
    /// These breakpoints are shared by every table below, and each table holds one value per
    /// breakpoint.
    /// </summary>
    private static readonly double[] Paliers = { 520d, 620d, 749d };
    private static readonly double[] HautsDesIdentifiants = { 192d, 260d, 332d };
    private static readonly double[] HautsDuCode = { 174d, 234d, 298d };
    private static readonly double[] AirsDuTitre = { 20d, 22d, 26d };
    private static readonly double[] OrdonneesLarges = { 112d, 140d, 172d };
    private static readonly double[] EchellesLarges = { 0.26, 0.42, 0.6 };
    private static readonly double[] OrdonneesResserrees = { 104d, 128d, 160d };
    private static readonly double[] EchellesResserrees = { 0.21, 0.36, 0.52 };

    /// <summary>
    /// Returns the horizontal centre, an interpolated ordinate, and an advance of 150 times an
    /// interpolated scale. E.g. wide at height 570: f = 0.5, ordinate 126, scale 0.34, advance 51.
    /// Above 749 the last values grow in proportion, so height 1000 wide gives an ordinate of about
    /// 229.6 and an advance of about 120.2.
    /// </summary>
    public static (Avalonia.Point Point, double Avance) ComputeLayoutPoint(double largeurDisponible, double hauteurDisponible, bool resserree)
    {
        // Non-finite inputs fall back to width 1 and to the first breakpoint as height; finite
        // values are floored at 1.
        double largeur = double.IsFinite(largeurDisponible) ? Math.Max(1d, largeurDisponible) : 1d;
        double hauteur = double.IsFinite(hauteurDisponible) ? Math.Max(1d, hauteurDisponible) : Paliers[0];
        double[] ordonnees = resserree ? OrdonneesResserrees : OrdonneesLarges;
        double[] echelles = resserree ? EchellesResserrees : EchellesLarges;
        if (hauteur <= WideBreakpoint)
        {
            double ordonnee = Interpoler(ordonnees, hauteur);
            double echelle = Interpoler(echelles, hauteur);
            return (new Avalonia.Point(largeur / 2d, ordonnee), 150d * echelle);
        }
        else
        {
            double ordonnee = ordonnees[ordonnees.Length - 1] * hauteur / WideBreakpoint;
            double echelle = echelles[echelles.Length - 1] * hauteur / WideBreakpoint;
            return (new Avalonia.Point(largeur / 2d, ordonnee), 150d * echelle);
        }
    }
    public required double HautDesIdentifiants { get; init; }
    public required double HautDuCode { get; init; }
    public required double AirDuTitre { get; init; }
    public required double LargeurDeLaConsoleDesIdentifiants { get; init; }
    public required double LargeurDeLaConsoleDuCode { get; init; }
    public required bool Resserree { get; init; }

    public static LayoutMetrics ForViewport(double largeur, double hauteurUtile)
    {
        // Adds Gutter and 40 to the useful height before interpolating, then subtracts Gutter from
        // the interpolated heights. E.g. hauteurUtile 521 gives a span of 620: identifiers 201,
        // code 175, title air 22, Resserree true. Widths lose 56 and are then capped, so width 600
        // gives 520 and 544.
        double empan = (double.IsFinite(hauteurUtile) ? Math.Max(0d, hauteurUtile) : 0d) + Gutter + 40d;
        double coupe = double.IsFinite(largeur) ? Math.Max(0d, largeur - 56d) : 0d;
        return new()
        {
            HautDesIdentifiants = Interpoler(HautsDesIdentifiants, empan) - Gutter,
            HautDuCode = Interpoler(HautsDuCode, empan) - Gutter,
            AirDuTitre = Interpoler(AirsDuTitre, Math.Min(empan, WideBreakpoint)),
            LargeurDeLaConsoleDesIdentifiants = Math.Min(CompactWidthCap, coupe),
            LargeurDeLaConsoleDuCode = Math.Min(ExpandedWidthCap, coupe),
            Resserree = empan < WideBreakpoint,
        };
    }

    /// <summary>
    /// Below the first breakpoint it returns the first value; otherwise it interpolates on the
    /// segment found. Past 749 it extends the last segment, e.g. a span of 900 gives f ≈ 2.17 and
    /// identifiers ≈ 260 + 2.17·72 ≈ 416.
    /// </summary>
    private static double Interpoler(double[] masses, double hauteur)
    {
        if (hauteur <= Paliers[0])
            return masses[0];
        int i = 1;
        for (; i < Paliers.Length - 1 && hauteur > Paliers[i]; i++)
        {
        }
        double f = (hauteur - Paliers[i - 1]) / (Paliers[i] - Paliers[i - 1]);
        return masses[i - 1] + f * (masses[i] - masses[i - 1]);
    }
}
