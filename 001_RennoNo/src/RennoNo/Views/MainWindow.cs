/*
 * Builds the main window. The constructor ties the still and live backgrounds, sleep control,
 * placed size, pointer tracking, cursors, music and sounds to the window's open and close events.
 * When the Rendara build flag is set, it also rebuilds the root grid with sky, table, glow, bars,
 * frame and an emblem layer. The view model is tracked through DataContextChanged. Its Scene and
 * ContentVm changes, and the login step of the current content, drive PoserLEcranDuRendara, which
 * maps content to an EcranDuRendara and pushes it to those layers. On a successful connection,
 * PlongerALaConnexion either shows the dashboard at once or wraps it in a plunge that ends by
 * restoring the Rendara layers.
 */
using System;
using System.Linq;
using App.Effects;
using Auth;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Buffers;
using Launcher;
using Localization;
using RennoNo.Controls;
using RennoNo.Controls.Rendara;
using RennoNo.Effets;
using RennoNo.Effets.Rendara;
using RennoNo.FondVivant;
using RennoNo.ViewModels;
using RennoNo.Views.Rendara;

namespace RennoNo.Views;

public partial class MainWindow : Window
{
    private const double FractionBandeDeDeplacement = 0.28;

    private static Action<object>? DeferredAction;

    /// <summary>
    /// Mirrors Titre.BandeDeLaPastille: copied once in the constructor and again each time the
    /// title raises BandeDeLaPastilleProperty; it keeps its default when Titre is null.
    /// </summary>
    public Rect PastilleDuTitre { get => GetValue(PastilleDuTitreProperty); set => SetValue(PastilleDuTitreProperty, value); }

    private MainWindowViewModel? Modele => DataContext as MainWindowViewModel;

    private readonly CursorOverlay _curseurs;
    public CursorOverlay Curseurs => _curseurs;
    private readonly PlacedSize _taillePosee;
    private readonly SleepController? _sommeil;
    public SleepController? Sommeil => _sommeil;
    private readonly LiveBackgroundHost? _fondVivant;
    public LiveBackgroundHost? FondVivant => _fondVivant;
    private bool _fermetureRendue;
    /// <summary>
    /// Set by a Closed handler; PoserLesCouchesDuPlongeon and RetablirLeRendara return early once
    /// it is true, so plunge callbacks arriving after close leave the sky alone.
    /// </summary>
    private bool _fermee;
    /// <summary>
    /// Model whose PropertyChanged is currently subscribed, kept so SuivreLaScene can detach it
    /// before attaching the next one.
    /// </summary>
    private MainWindowViewModel? _modeleSuivi;
    private Panel? _coucheDeLEmblemeDuRendara;
    private Control? _bandeDeLEmblemeDuMetal;
    private CielDuRendara? _ciel;
    private TableDuRendara? _table;
    private LueurDeLaTable? _lueur;
    /// <summary>
    /// Last screen pushed to the Rendara layers; PoserLEcranDuRendara compares against it to skip
    /// repeat work, and the PlaceDeLaPage and SizeChanged lambdas read it at call time.
    /// </summary>
    private EcranDuRendara _ecranDuRendara;
    /// <summary>
    /// Content object whose PropertyChanged feeds QuandLEtapeChange; compared by reference so
    /// handing back the same object does not subscribe twice.
    /// </summary>
    private System.ComponentModel.INotifyPropertyChanged? _ecranSuivi;
    /// <summary>
    /// Whether the plunge has put the page over the window; set by PoserLesCouchesDuPlongeon, reset
    /// by RetablirLeRendara and read lazily by PlaceDeLaPage.
    /// </summary>
    private bool _pageSurLaFenetre;
    private PlongeonDuRendara? _plongeon;
    private (EmblemeDuRendara Embleme, AnneauDuRendara Anneau, TextBlock Phrase, TextBlock Pourcentage)? _piecesDeLEmbleme;

    public MainWindow()
    {
        ImageDuFond.PreparerLeFondDeLaFenetre();
        InitializeComponent();
        PoserLaTailleDOuverture();
        _ = new ClockBinding(this, RenderContext.Horloge, ProbeSource.A);
        if (Allegement is not null)
        {
            // Created only when Allegement exists; its predicate reads Modele on each call, so it
            // follows later DataContext changes without being rebuilt.
            _sommeil = new SleepController(
                this, RenderContext.Horloge,
                () => Modele?.Scene == EtatDeLaScene.DansLeJeu,
                Allegement, ImageDuFond.DeLaFenetre.Reserve,
                SleepController.PressionDeLaMemoire);
        }
        DataContextChanged += (_, _) => SuivreLaScene();
        if (ImageFixe is not null)
        {
            // Both predicates are evaluated lazily, so the background follows Ecran's still-image
            // demand and the current scene without being recreated; the callback passes its vivant
            // state on to Cockpit.
            LiveBackgroundHost fond = LiveBackgroundHost.Create(this, ImageFixe,
                vivant =>
                {
                    if (Cockpit is not null)
                    {
                        Cockpit.FondVivant = vivant;
                    }
                },
                () => Ecran?.ImageFixeExigee == true,
                () => Modele?.Scene == EtatDeLaScene.DansLeJeu);
            _fondVivant = fond;
            if (Ecran is not null)
            {
                Ecran.PropertyChanged += (_, e) =>
                {
                    if (e.Property == EcranDesEffets.ImageFixeExigeeProperty)
                        fond.RefreshState();
                };
            }
        }

        // Runs before the Lumiere, placed-size and Titre wiring below; those controls are hidden
        // by it, not removed, so the wiring still reaches them.
        if (BuildFlags.Rendara)
        {
            PoserLeRendara();
        }

        // Re-applied on each activation so a change of the reduced-motion setting is picked up
        // when the window is activated again.
        Classes.Set("reduit", RenderContext.Horloge.MouvementReduit);
        Activated += (_, _) => Classes.Set("reduit", RenderContext.Horloge.MouvementReduit);

        if (Lumiere is not null)
        {
            Lumiere.Cockpit = Cockpit;
            if (Titre is not null)
            {
                Titre.Lumiere = Lumiere;
            }

            if (Embleme is not null)
            {
                Embleme.Lumiere = Lumiere;
            }
        }

        // Posting keeps RedessinerALaTaillePosee on the UI thread whatever thread PlacedSize calls
        // back from.
        _taillePosee = new PlacedSize(System.TimeProvider.System, () =>
            Dispatcher.UIThread.Post(RedessinerALaTaillePosee));

        // Only user-driven resizes count as the player's gesture; any other resize reason sets it
        // back to false.
        Resized += (_, e) => _taillePosee.GesteDuJoueur = e.Reason == WindowResizeReason.User;
        if (Cockpit is not null)
        {
            Cockpit.TaillePosee = _taillePosee;
        }
        if (Embleme is not null)
        {
            Embleme.TaillePosee = _taillePosee;
        }
        Closed += (_, _) => _taillePosee.Dispose();

        if (Titre is not null)
        {
            PastilleDuTitre = Titre.BandeDeLaPastille;
            Titre.PropertyChanged += (_, e) =>
            {
                if (e.Property == TitreVivant.BandeDeLaPastilleProperty)
                {
                    PastilleDuTitre = Titre.BandeDeLaPastille;
                }
            };
        }

        // Tunnel routing with handled events included sees every move before children can mark it
        // handled, so title and light keep following the pointer over interactive controls.
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            Titre?.SuivreLePointeur(e.GetPosition(this), Bounds.Size);
            Lumiere?.SuivreLePointeur(e.GetPosition(this));
        }, RoutingStrategies.Tunnel, true);
        // A null position tells both to stop tracking once the pointer leaves the window.
        PointerExited += (_, _) =>
        {
            Titre?.SuivreLePointeur(null, Bounds.Size);
            Lumiere?.SuivreLePointeur(null);
        };

        _curseurs = new CursorOverlay(this, RenderContext.Horloge, () => Lumiere?.Eteint == true);
        Closed += (_, _) =>
        {
            Logger.Courant.Informer($"images {RenderContext.Horloge.ImagesDonnees}, battements {RenderContext.Horloge.BattementsRecus} {Titre?.Bilan()} {Embleme?.Bilan()} {Cockpit?.Bilan()} {_curseurs.DescribeState()} {ImageDuFond.DeLaFenetre.Reserve.Describe()} {_sommeil?.DescribeState()}");
        };
        Closed += (_, _) => _curseurs.Dispose();
        // Posted at Background priority so music opens after the open work already queued at
        // higher priority.
        Opened += (_, _) => Dispatcher.UIThread.Post(
            () => Modele?.Musique.Open(), DispatcherPriority.Background);
        PropertyChanged += (_, e) =>
        {
            // Minimized or invisible counts as hidden; any other state, maximized included, counts
            // as shown.
            if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
            {
                Modele?.Musique.SetWindowHidden(WindowState == Avalonia.Controls.WindowState.Minimized || !IsVisible);
            }
        };
        Closed += (_, _) => Modele?.Musique.Dispose();
        Closed += (_, _) => _fermee = true;
        Opened += (_, _) => Modele?.Sons.Prepare();
        Closed += (_, _) => Modele?.Sons.Dispose();
    }

    /// <summary>
    /// Re-targets per-model subscriptions: detaches the old model, attaches the new one and its
    /// connection callback, then re-runs each layout step so the window reflects the new model at
    /// once. A null model leaves nothing subscribed and the cursor choice null.
    /// </summary>
    private void SuivreLaScene()
    {
        if (_modeleSuivi is not null)
        {
            _modeleSuivi.PropertyChanged -= QuandLeModeleChange;
        }

        _modeleSuivi = Modele;
        if (_modeleSuivi is not null)
        {
            _modeleSuivi.PropertyChanged += QuandLeModeleChange;
            _modeleSuivi.QuandLaConnexionReussit = PlongerALaConnexion;
        }

        // DataContextChanged is subscribed before the constructor assigns _curseurs, so this can
        // run while it is still null.
        if (_curseurs is not null)
        {
            _curseurs.ChoixDuJoueur = Modele?.Pointeur;
        }

        _sommeil?.Reevaluer();
        PoserLEmblemeDuMetal();
        PoserLEcranDuRendara();
        SuivreLeJeuPourLaLueur();
    }

    /// <summary>
    /// Scene changes drive sleep, the live background's state and the glow; ContentVm changes drive
    /// both emblem placements; other properties are ignored.
    /// </summary>
    private void QuandLeModeleChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.Scene))
        {
            _sommeil?.Reevaluer();
            _fondVivant?.RefreshState();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.ContentVm))
        {
            PoserLEmblemeDuMetal();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.ContentVm))
        {
            PoserLEcranDuRendara();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.Scene))
        {
            SuivreLeJeuPourLaLueur();
        }
    }

    private void SuivreLeJeuPourLaLueur()
    {
        if (_lueur is not null)
        {
            _lueur.EnJeu = Modele?.Scene == EtatDeLaScene.DansLeJeu;
        }
    }

    /// <summary>
    /// Without a live background in Vivant output, or without page timing, the dashboard is shown
    /// at once. Otherwise Ecran runs the plunge, sending Plonger and Ressortir to the background
    /// and calling an action that shows the dashboard and then restores the Rendara layers.
    /// </summary>
    private void PlongerALaConnexion(Action poserLeTableauDeBord)
    {
        // The background is taken only when Ecran exists, so past the early return Ecran is known
        // to be non-null.
        LiveBackgroundHost? fond = Ecran is not null ? _fondVivant : null;
        if (fond is not { Sorties.Vivant: true } || SceneTiming.DeLaPage is not { } temps)
        {
            poserLeTableauDeBord();
            return;
        }
        // Under reduced motion only the Rendara plunge animation is skipped; the Ecran plunge and
        // background commands still run.
        if (!RenderContext.Horloge.MouvementReduit)
        {
            DemarrerLePlongeonDuRendara(temps);
        }
        Ecran.PlongerALaConnexion(new ConnectionPlunge(temps, PoserPuisRetablir(poserLeTableauDeBord, RetablirLeRendara),
            () => fond.SendCommand(CommandeDuFond.Plonger), () => fond.SendCommand(CommandeDuFond.Ressortir)));
    }

    /// <summary>
    /// The returned action runs retablir after poser even when poser throws; the exception then
    /// propagates after retablir has run.
    /// </summary>
    public static Action PoserPuisRetablir(Action poser, Action retablir)
    {
        ArgumentNullException.ThrowIfNull(poser);
        ArgumentNullException.ThrowIfNull(retablir);
        return () =>
        {
            try { poser(); } finally { retablir(); }
        };
    }

    /// <summary>
    /// A LoginViewModel at its credentials step gives EnJeu, any other LoginViewModel gives
    /// Identifiants, and anything else, null included, gives TableauDeBord.
    /// </summary>
    public static EcranDuRendara EcranDuRendaraDe(object? ecran) =>
        ecran is LoginViewModel login ? (login.EtapeDesIdentifiants ? EcranDuRendara.EnJeu : EcranDuRendara.Identifiants)
        : EcranDuRendara.TableauDeBord;

    /// <summary>
    /// Step tracking runs before the early return, so login steps are followed even without Rendara
    /// layers. A changed screen goes to sky, table and glow, re-places the emblem, rebuilds the
    /// still image's view matrix and stops the live background.
    /// </summary>
    private void PoserLEcranDuRendara()
    {
        SuivreLEtape(Modele?.ContentVm);
        EcranDuRendara ecran = EcranDuRendaraDe(Modele?.ContentVm);
        if (ecran == _ecranDuRendara || _ciel is null || _table is null || _lueur is null)
        {
            return;
        }

        _ecranDuRendara = ecran;
        _ciel.Ecran = ecran;
        _table.Ecran = ecran;
        _lueur.Ecran = ecran;
        if (_coucheDeLEmblemeDuRendara is not null)
        {
            PlacerLEmbleme(_coucheDeLEmblemeDuRendara.Bounds.Size);
        }
        if (ImageFixe is not null)
        {
            ImageFixe.RenderTransform = new MatrixTransform(BlackHoleLayout.ViewMatrix(ImageFixe.Bounds.Size, ecran));
        }
        _fondVivant?.Stop();
    }

    private void SuivreLEtape(System.ComponentModel.INotifyPropertyChanged? ecran)
    {
        if (ReferenceEquals(ecran, _ecranSuivi))
        {
            return;
        }
        if (_ecranSuivi is not null)
        {
            _ecranSuivi.PropertyChanged -= QuandLEtapeChange;
        }
        _ecranSuivi = ecran;
        if (_ecranSuivi is not null)
        {
            _ecranSuivi.PropertyChanged += QuandLEtapeChange;
        }
    }

    private void QuandLEtapeChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.EtapeDesIdentifiants))
        {
            PoserLEcranDuRendara();
        }
    }

    /// <summary>
    /// Needs the sky; a running plunge is stopped before its replacement is created rather than
    /// left running beside it.
    /// </summary>
    private void DemarrerLePlongeonDuRendara(SceneTiming temps)
    {
        if (_ciel is null)
        {
            return;
        }
        _plongeon?.Arreter();
        _plongeon = new PlongeonDuRendara(this, temps, RenderContext.Horloge);
    }

    /// <summary>
    /// Sky opacity follows each frame, but the live background is stopped only when the
    /// page-over-window flag flips, not on every frame.
    /// </summary>
    private void PoserLesCouchesDuPlongeon(global::App.Effects.WindowState couches)
    {
        if (_ciel is null || _fermee) { return; }
        _ciel.Opacity = couches.Ciel;
        if (couches.PageSurLaFenetre != _pageSurLaFenetre)
        {
            _pageSurLaFenetre = couches.PageSurLaFenetre;
            _fondVivant?.Stop();
        }
    }

    /// <summary>
    /// The plunge is cleared even after close. The explicit Stop covers the case where
    /// PoserLEcranDuRendara returns early because the screen is unchanged.
    /// </summary>
    private void RetablirLeRendara()
    {
        _plongeon?.Arreter();
        _plongeon = null;
        if (_ciel is null || _fermee) { return; }
        _ciel.Opacity = 1;
        _pageSurLaFenetre = false;
        PoserLEcranDuRendara();
        _fondVivant?.Stop();
    }

    /// <summary>
    /// Changes nothing unless the root is a Grid, ImageFixe and Ecran exist and a ChamferedBorder
    /// with class surfaceTitlee is found.
    /// </summary>
    private void PoserLeRendara()
    {
        if (Content is not Grid racine || ImageFixe is null || Ecran is null)
        {
            return;
        }
        ChamferedBorder? surfaceTitlee = racine.Children.OfType<ChamferedBorder>()
            .FirstOrDefault(b => b.Classes.Contains("surfaceTitlee"));
        if (surfaceTitlee is null)
        {
            return;
        }

        // Inserting at +1 then +2 puts the sky and then the column just above the still image in
        // draw order; if ImageFixe is not a direct child, IndexOf gives -1 and they go to 0 and 1.
        int indexDuFond = racine.Children.IndexOf(ImageFixe);

        EcranDesEffets ecran = Ecran;
        _ciel = new CielDuRendara();
        _table = new TableDuRendara();
        _lueur = new LueurDeLaTable();

        Panel colonne = new();
        colonne.Children.Add(_table);
        colonne.Children.Add(_lueur);
        // The column fades by ComputeFadeAlpha of the decor opacity; Effet is read only when the
        // decor opacity emits.
        colonne.Bind(OpacityProperty, ecran.GetObservable(EcranDesEffets.OpaciteDuDecorProperty,
            decor => BlackHoleLayout.ComputeFadeAlpha(ecran.Effet, decor)));
        racine.Children.Insert(indexDuFond + 1, _ciel);
        racine.Children.Insert(indexDuFond + 2, colonne);

        if (Titre?.Parent is Control zoneTitre)
        {
            zoneTitre.IsVisible = false;
        }
        if (Cockpit is not null)
        {
            Cockpit.IsVisible = false;
        }
        if (Lumiere is not null)
        {
            Lumiere.IsVisible = false;
        }

        // ToList snapshots the matches so removing them does not alter the collection being
        // enumerated.
        foreach (Avalonia.Controls.Control piece in racine.Children.Where(EstAuBasDuMetal).ToList())
        {
            racine.Children.Remove(piece);
        }
        BarreDuHaut barreHaut = new() { VerticalAlignment = VerticalAlignment.Top, Height = 52 };
        Rendara.BarreDuBas barreBas = new() { VerticalAlignment = VerticalAlignment.Bottom, Height = 40 };
        CadreDuRendara cadre = new();
        // Top bar, bottom bar and frame go in that order right after the titled surface.
        int indexSurface = racine.Children.IndexOf(surfaceTitlee) + 1;
        racine.Children.Insert(indexSurface, barreHaut);
        racine.Children.Insert(indexSurface + 1, barreBas);
        racine.Children.Insert(indexSurface + 2, cadre);
        BarreDuHaut.PrendreLesCommandes(surfaceTitlee, barreHaut.PlaceDesCommandes);

        foreach (Avalonia.Controls.Control piece in new Avalonia.Controls.Control[] { barreHaut, barreBas, cadre })
        {
            piece.Bind(OpacityProperty, ecran.GetObservable(EcranDesEffets.OpaciteDesCartesProperty));
        }

        if (Vues is not null)
        {
            Vues.Margin = new Thickness(0, 59, 0, 40);
            PoserLEmblemeDuRendara(racine, Vues, ecran);
        }

        if (_fondVivant is not null)
        {
            // The lambda reads screen and page flag when called, so later screen and plunge
            // changes move the page without setting it again.
            _fondVivant.PlaceDeLaPage = taille => BlackHoleLayout.GetBlackHoleRect(taille, _ecranDuRendara, _pageSurLaFenetre);
        }

        ImageFixe.RenderTransformOrigin = RelativePoint.TopLeft;
        ImageFixe.SizeChanged += (_, e) =>
            ImageFixe.RenderTransform = new MatrixTransform(BlackHoleLayout.ViewMatrix(e.NewSize, _ecranDuRendara));

        // Applies the first screen once all layers exist; if the content maps to the field's
        // default value, nothing is pushed.
        PoserLEcranDuRendara();
    }

    /// <summary>
    /// Builds four top-left pieces in one panel whose DataContext is the Embleme path of the
    /// inherited context and whose opacity is the raw decor opacity; the panel goes just below Vues
    /// in draw order and is re-placed on each resize.
    /// </summary>
    private void PoserLEmblemeDuRendara(Grid racine, Control vues, EcranDesEffets ecran)
    {
        EmblemeDuRendara emblemeDuRendara = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        AnneauDuRendara anneauDuRendara = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        TextBlock melvatoAuRendara = new() { Classes = { "marqueMelvatoDuRendara" }, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        TextBlock logotypeAuRendara = new() { Classes = { "logotypeDuRendara" }, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Panel coucheDuRendara = new() { Children = { emblemeDuRendara, anneauDuRendara, melvatoAuRendara, logotypeAuRendara } };
        KeyboardNavigation.SetTabIndex(coucheDuRendara, 2);
        KeyboardNavigation.SetTabNavigation(coucheDuRendara, KeyboardNavigationMode.Local);
        coucheDuRendara.Bind(DataContextProperty, new Binding("Embleme", BindingMode.Default));
        coucheDuRendara.Bind(OpacityProperty, ecran.GetObservable(EcranDesEffets.OpaciteDuDecorProperty));
        LierALAction(emblemeDuRendara, anneauDuRendara, melvatoAuRendara, logotypeAuRendara);
        _piecesDeLEmbleme = (emblemeDuRendara, anneauDuRendara, melvatoAuRendara, logotypeAuRendara);
        coucheDuRendara.SizeChanged += (_, e) => PlacerLEmbleme(e.NewSize);

        racine.Children.Insert(racine.Children.IndexOf(vues), coucheDuRendara);
        _coucheDeLEmblemeDuRendara = coucheDuRendara;
        _bandeDeLEmblemeDuMetal = Embleme?.Parent as Control;

        PoserLEmblemeDuMetal();
    }

    /// <summary>
    /// Matches a Border with class cadre or a TextBlock with class marque; &amp;&amp; binds tighter
    /// than ||, so each type is paired with its own class.
    /// </summary>
    private static bool EstAuBasDuMetal(Avalonia.Controls.Control piece) =>
        piece is Border { Classes: Avalonia.Collections.AvaloniaList<string> classesDuCadre } &&
            classesDuCadre.Contains("cadre") ||
        piece is TextBlock { Classes: Avalonia.Collections.AvaloniaList<string> classesDeLaMarque } &&
            classesDeLaMarque.Contains("marque");
}
