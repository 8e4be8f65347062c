/*
 * Paints a glow image with SkiaSharp through CompositionHorsDuFil, keys each result by size,
 * render scaling and Ecran, and draws it from Render as an Avalonia Bitmap. Poser calls ImageA,
 * which first collects any finished composition through Recueillir, reuses the cached image when
 * its key matches, and otherwise launches a new composition. Until that result arrives, the
 * previous image is stretched into a freshly computed place, but only if it was made for the same
 * screen. While attached, the control is registered with the effect scheduler, and Battre and
 * Figer drive Opacity from a PartitionDeLaLueur. A painting failure latches _enPanne, after which
 * nothing is drawn or launched again.
 */
using App.Effects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Launcher;
using RennoNo.Effets;
using RennoNo.Effets.Rendara;
using Resources;
using SkiaSharp;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// LA LUEUR DE LA TABLE : une image Skia composée hors du fil, posée en
/// <c>Bitmap</c> Avalonia, dont l'opacité suit la partition du souffle.
/// </summary>
public sealed class LueurDeLaTable : Control, IEffetVivant
{
    /// <summary>
    /// Hit testing is off by default so the glow never takes pointer input, and a change of Bounds
    /// triggers Render, which is where a new size leads to a new composition.
    /// </summary>
    static LueurDeLaTable()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<LueurDeLaTable>(false);
        AffectsRender<LueurDeLaTable>(BoundsProperty);
    }

    public LueurDeLaTable()
        : this(null)
    {
    }

    private readonly CompositionHorsDuFil<LueurComposee> _composition;

    /// <param name="lancer">
    /// La manière dont la composition hors du fil se remet.
    /// </param>
    public LueurDeLaTable(Func<Action, Task>? lancer)
    {
        // The completion callback posts InvalidateVisual to the UI thread so the next Render
        // collects the result, and the last callback disposes the image of any composition handed
        // back to it.
        _composition = new CompositionHorsDuFil<LueurComposee>(
            lancer,
            () => Dispatcher.UIThread.Post(InvalidateVisual),
            composee => composee.Image?.Dispose());
    }

    public EcranDuRendara? Ecran
    {
        get => _ecran;
        set
        {
            // Setting the same screen again causes no redraw; a different screen no longer matches
            // the cached key, so the next Render launches a new composition.
            if (_ecran != value)
            {
                _ecran = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Passant à <see langword="true"/> ou à <see langword="false"/>, réveille
    /// l'horloge ou fige la partition.
    /// </summary>
    public bool EnJeu
    {
        get => _enJeu;
        set
        {
            // Even an unchanged value wakes the scheduler or freezes the breath.
            _enJeu = value;
            Reveiller();
        }
    }

    /// <summary>Pour le test : les dessins recueillis.</summary>
    public int DessinsFaits { get; private set; }

    /// <summary>Pour le test : les peintures lancées.</summary>
    public int PeinturesLancees => _composition.Lancees;

    /// <summary>
    /// L'image de la lueur pour cette taille et cette échelle, composée hors
    /// du fil ; <see langword="null"/> tant qu'elle n'est pas arrivée.
    /// </summary>
    public SKImage? ImageA(Size taille, double echelle)
    {
        // A scaling of zero or below falls back to 1, so the image is painted at 1:1 instead of
        // with an empty size.
        double sx = echelle > 0 ? echelle : 1;
        // Collecting first lets a composition that finished since the last frame replace the cache
        // before the key is compared.
        Recueillir();

        // La même lueur qu'à l'image précédente : le MÊME dessin.
        if (EstCelleDe(taille, sx))
            return _image;

        // Lancer does nothing while a composition is running or after a failure, so repeated
        // frames at a new size start at most one composition at a time.
        Lancer(taille, sx);

        // With a synchronous launcher the result was already collected inside Lancer, so this
        // second check returns it in the same frame; otherwise null.
        return EstCelleDe(taille, sx) ? _image : null;
    }

    /// <summary>LA clef d'un dessin : la taille, l'échelle et l'écran.</summary>
    private bool EstCelleDe(Size taille, double echelle)
        => DessinsFaits > 0
            && _tailleDeLImage == taille
            && Math.Abs(_echelleDeLImage - echelle) <= 1e-6
            && _ecranDeLImage == _ecran;

    private void Lancer(Size taille, double echelle)
    {
        if (_composition.EnCours || _enPanne)
            return;

        // A later change to Ecran therefore yields a result whose key no longer matches, and it is
        // composed again.
        EcranDuRendara ecran = _ecran.GetValueOrDefault();

        // L'écran est tiré au lancement, sur le fil.
        if (!_composition.Lancer(() => Composer(taille, echelle, ecran)))
            return;

        // Une page SYNCHRONE termine AU RETOUR : le dessin part au même
        // service, et la première image n'a pas de gris.
        Recueillir();
    }

    /// <summary>
    /// Builds the layout for the full size, asks TableDuRendara where the glow sits, and paints only
    /// that rectangle, returning the inputs with the image so the result carries its own cache key.
    /// </summary>
    private static LueurComposee Composer(
        Size taille, double echelle, EcranDuRendara ecran)
    {
        var rendara = BlackHoleLayout.CreateLayout(taille.Width, taille.Height, ecran);
        Rect place = TableDuRendara.PlaceDeLaLueur(rendara);
        SKImage? image = Peindre(rendara, place, echelle);

        return new LueurComposee(image, place, taille, echelle, ecran);
    }

    /// <summary>
    /// L'image arrivée, si elle n'est plus celle de la vue : l'ancienne lueur se
    /// dispose, la nouvelle prend sa place.
    /// </summary>
    private void Recueillir()
    {
        // False means nothing new arrived; on true, a failure takes precedence, and a null result
        // leaves the cache as it was.
        if (!_composition.Recueillir(out LueurComposee? composee, out Exception? panne))
            return;

        if (panne != null)
        {
            // Un décor qu'on n'arrive pas à peindre se RETIENT : le relancer
            // à chaque rendu noierait le journal sous la même faute.
            _enPanne = true;
            Logger.Courant.Signaler(
                StringTable.GetString4189(), panne);

            return;
        }

        if (composee is null)
            return;

        // The old SKImage and its Bitmap are released before being replaced, and the bitmap is
        // reset so Poser rebuilds it from the new image.
        _image?.Dispose();
        _bitmap?.Dispose();
        _bitmap = null;
        _image = composee.Image;
        _place = composee.Place;
        _tailleDeLImage = composee.Taille;
        _echelleDeLImage = composee.Echelle;
        _ecranDeLImage = composee.Ecran;
        // DessinsFaits also serves as the validity flag in EstCelleDe: before the first collected
        // drawing, the zero-initialized key fields never match.
        DessinsFaits++;
    }

    public int ImagesParSeconde(double maintenant)
    {
        // Preparing first makes Respire reflect the current play state, renderer and scheduler
        // rest before the rate is read.
        Preparer();

        return _partition.ImagesParSecondeVoulues();
    }

    /// <summary>
    /// Always infinity: the effect never asks for a specific next frame time.
    /// </summary>
    public double ProchaineImage(double maintenant) => double.PositiveInfinity;

    public void Battre(double maintenant)
    {
        Preparer();
        _partition.Avancer(maintenant);
        // The opacity applies to the whole control, so the cached bitmap is never repainted to
        // pulse.
        Opacity = _partition.Opacite;
    }

    public void Figer()
    {
        _partition.Figer();
        Opacity = _partition.Opacite;
    }

    public override void Render(DrawingContext context)
    {
        // The scale comes from the visual root's RenderScaling, falling back to 1 when there is no
        // root.
        Poser(context, Bounds.Size, this.GetVisualRoot()?.RenderScaling ?? 1);
    }

    /// <summary>
    /// POSER la lueur DANS un contexte, avec la taille de peinture et
    /// l'échelle de l'hôte.
    /// </summary>
    public void Poser(DrawingContext context, Size taille, double echelle)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A latched failure or an empty size draws nothing and launches nothing.
        if (_enPanne || taille.Width <= 0 || taille.Height <= 0)
            return;

        try
        {
            SKImage? image = ImageA(taille, echelle);
            Rect place = _place;

            // Une lueur signée pour un autre écran est refusée.
            if (image is null)
            {
                // While a new composition is pending, the last image is reused, but only if it was
                // painted for the current screen.
                if (_enPanne
                    || _image is null
                    || _ecranDeLImage != _ecran)
                    return;

                image = _image;
                // The place is recomputed for the current size, so the old pixels are stretched
                // into where the glow now belongs instead of where it was.
                place = TableDuRendara.PlaceDeLaLueur(
                    BlackHoleLayout.CreateLayout(
                        taille.Width,
                        taille.Height,
                        _ecran.GetValueOrDefault()));

                if (place.Width <= 0 || place.Height <= 0)
                    return;
            }

            // The Bitmap is built lazily once per collected image; Recueillir resets it when the
            // image is replaced.
            _bitmap ??= VersAvalonia(image);
            context.DrawImage(_bitmap, new Rect(_bitmap.Size), place);
        }
        catch (Exception e)
        {
            // Une lueur qu’on n’arrive pas à peindre se retient : la repeindre
            // à chaque rendu noierait le journal sous la même faute.
            _enPanne = true;
            Logger.Courant.Signaler(StringTable.GetString4189(), e);
        }
    }

    private EcranDuRendara? _ecran;
    /// <summary>
    /// _image, _tailleDeLImage, _echelleDeLImage and _ecranDeLImage together form the key and
    /// content of the cached drawing, all set only by Recueillir.
    /// </summary>
    private SKImage? _image;
    private Size _tailleDeLImage;
    private double _echelleDeLImage;
    /// <summary>
    /// Starts at its default; the DessinsFaits &gt; 0 test in EstCelleDe runs before it is
    /// ever compared.
    /// </summary>
    private EcranDuRendara _ecranDeLImage;
    private Bitmap? _bitmap;
    /// <summary>
    /// Where the cached image is drawn, in the control's device-independent coordinates.
    /// </summary>
    private Rect _place;
    private bool _enJeu;
    /// <summary>
    /// Never cleared in this class, so one failure stops the glow for the rest of the control's
    /// life.
    /// </summary>
    private bool _enPanne;

    private readonly PartitionDeLaLueur _partition = new();

    /// <summary>
    /// Breathing is on only when not in play, not rendering in software, and the scheduler is not
    /// resting; with no scheduler, the last condition holds.
    /// </summary>
    private void Preparer()
        => _partition.Respire = !_enJeu
            && !RenderContext.RenduLogiciel
            && (_horloge?.AuRepos != true);

    private EffectScheduler? _horloge;

    private void Reveiller()
    {
        // A live scheduler is woken so its next calls re-evaluate Respire; without one, the breath
        // freezes at full opacity at once.
        EffectScheduler? horloge = _horloge;

        if (horloge is { Vivante: true })
            horloge.RaiseWakeRequested();
        else
            Figer();
    }

    protected override void OnAttachedToVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _horloge = RenderContext.Horloge;
        _horloge.AddEffect(this);
    }

    protected override void OnDetachedFromVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        // Detaching unregisters the control and abandons any pending composition, so a result that
        // finishes later is not collected into a detached control.
        _horloge?.RemoveEffect(this);
        _horloge = null;

        _composition.Abandonner();

        base.OnDetachedFromVisualTree(e);
    }

    private sealed record LueurComposee(
        SKImage? Image,
        Rect Place,
        Size Taille,
        double Echelle,
        EcranDuRendara Ecran);

    private static SKImage? Peindre(BlackHoleLayout rendara, Rect place, double echelle)
    {
        // Sizes are in device pixels, rounded up: a 200.3 × 100 place at scale 1.5 gives 301 ×
        // 150.
        int w = (int)Math.Ceiling(place.Width * echelle);
        int h = (int)Math.Ceiling(place.Height * echelle);

        if (w <= 0 || h <= 0)
            return null;

        using SKSurface? surface = SKSurface.Create(
            new SKImageInfo(
                w,
                h,
                SKColorType.Bgra8888,
                SKAlphaType.Premul));

        if (surface == null)
            return null;

        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Scaling before translating maps the place's top-left corner to the surface origin, so
        // the layout paints in its own coordinates and only the glow rectangle lands on the
        // surface.
        canvas.Scale((float)echelle);
        canvas.Translate((float)-place.Left, (float)-place.Top);

        TableDuRendara.PeindreLaLueur(canvas, rendara);

        canvas.Flush();

        // The snapshot stays valid after the using statement disposes the surface.
        return surface.Snapshot();
    }

    /// <summary>
    /// Built from the raster image's pixel memory and row stride; at 96 DPI, Bitmap.Size equals the
    /// pixel size, which Poser uses as the source rectangle.
    /// </summary>
    private static Bitmap VersAvalonia(SKImage image)
    {
        using SKPixmap pix = image.PeekPixels();

        return new Bitmap(
            PixelFormat.Bgra8888,
            AlphaFormat.Premul,
            pix.GetPixels(),
            new PixelSize(image.Width, image.Height),
            new Vector(96, 96),
            pix.RowBytes);
    }
}
