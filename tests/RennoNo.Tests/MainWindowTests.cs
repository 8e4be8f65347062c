// The window-level jobs of the main window, each run in the program's own window (MainWindow with its
// MainWindowViewModel) in the headless test application, on a clock the test moves by hand.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Effects;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Localization;
using Auth;
using Launcher;
using Launcher.Core;
using RennoNo.Controls;
using RennoNo.Controls.Rendara;
using RennoNo.Localization;
using RennoNo.StandIn;
using RennoNo.Effets;
using RennoNo.Effets.Rendara;
using RennoNo.ViewModels;
using RennoNo.Views;
using Xunit;

namespace RennoNo.Tests;

/// <summary>
/// The collection is needed because each test replaces RenderContext.Horloge, a process-wide clock;
/// Dispose puts the saved clock back after every test.
/// </summary>
[Collection(nameof(ValeursDuProcessus))]
public class MainWindowTests : IDisposable
{
    private readonly EffectScheduler _horlogeAvant = RenderContext.Horloge;

    public void Dispose() => RenderContext.Horloge = _horlogeAvant;

    /// <summary>Un temps que le test avance lui-même.</summary>
    private sealed class TempsALaMain : TimeProvider
    {
        /// <summary>
        /// Advances only through Avancer. With TimestampFrequency at TicksPerSecond, one timestamp
        /// unit is one TimeSpan tick.
        /// </summary>
        private long _ticks;

        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => _ticks;

        /// <summary>
        /// For example, Avancer(0.05) adds 500,000 ticks.
        /// </summary>
        public void Avancer(double secondes) => _ticks += (long)(secondes * TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// Le contexte du programme, comme <see cref="LauncherContext.Create"/> le bâtit, mais dont les fichiers vont
    /// dans un dossier du test et dont le serveur est la doublure ; la mise à jour automatique est coupée.
    /// </summary>
    internal static async Task<(LauncherContext Contexte, string Dossier)> Contexte()
    {
        // Waits until the shared server is up before any client is built.
        await StandInServer.Shared();
        string dossier = Directory.CreateTempSubdirectory().FullName;
        JwksSignatureVerifier cles = new(ContentReader.ForKeySet());
        GameInstaller installation = new(ContentReader.ForInstaller(), cles, Path.Combine(dossier, "donnees"));
        LauncherUpdater demarrage = new(installation,
            new UpdateService(ContentReader.ForLauncher(), cles, KeyRing.EnTransition) { DossierDuLauncher = dossier }, () => true);
        UserSession session = new();
        // Le catalogue réel ne passe pas la garde de sa langue de repli, une chaîne cachée (vide) :
        // les textes à accepter se réduisent à un texte posé dans cette langue.
        LegalDocument texte = LegalTextCatalog.Courants[0] with { Langue = Resources.StringTable.StringSlot819() };
        LauncherContext contexte = new(new AuthService(ContentReader.ForAuth()), new LastEmailStore(dossier), session,
            installation, demarrage, new CatalogClient(ContentReader.ForCatalog()), new ReportUploader(ContentReader.ForReports(), session),
            new LanguageFile(dossier), new AcceptanceStore(dossier, [texte]));
        // The folder is returned so that tests can read the files written there, such as the
        // language file.
        return (contexte, dossier);
    }

    /// <summary>
    /// La fenêtre du programme avec son modèle, comme App les crée, sur le <see cref="Contexte"/> du test.
    /// </summary>
    private static async Task<(MainWindow Fenetre, MainWindowViewModel Modele, TempsALaMain Temps, string Dossier)> Ouvrir()
    {
        (LauncherContext contexte, string dossier) = await Contexte();
        TempsALaMain temps = new();
        // The scheduler runs on the hand-moved time and is installed before the model and the
        // window are built.
        RenderContext.Horloge = new EffectScheduler(temps);
        MainWindowViewModel modele = new(contexte);
        MainWindow fenetre = new() { DataContext = modele };
        fenetre.Show();
        // Runs the queued UI work so the window is shown and laid out before the test inspects it.
        Dispatcher.UIThread.RunJobs();
        return (fenetre, modele, temps, dossier);
    }

    /// <summary>Le temps passe, l'horloge bat, l'interface suit.</summary>
    private static void Attendre(TempsALaMain temps, double secondes)
    {
        // Moves time in 50 ms steps, each followed by a clock beat and the queued UI work. For
        // example, one second takes about 20 steps, so callers add a 0.1 s margin past each end
        // time.
        for (double fait = 0; fait < secondes; fait += 0.05)
        {
            temps.Avancer(0.05);
            RenderContext.Horloge.Battre();
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// First throws when nothing matches, which fails the test.
    /// </summary>
    private static T Trouver<T>(Visual racine, Func<T, bool> choix) where T : Visual
        => racine.GetVisualDescendants().OfType<T>().First(choix);

    /// <summary>
    /// The test passes if Register does not throw.
    /// </summary>
    [AvaloniaFact]
    public void La_collection_de_polices_du_launcher_s_enregistre_sous_sa_cle()
    {
        // Ce que Program.BuildAvaloniaApp passe à ConfigureFonts : le gestionnaire refuse une clé hors du schéma fonts:.
        LauncherFontCollection.Register(Avalonia.Media.FontManager.Current);
    }

    /// <summary>
    /// Follows the screen through its effects in order: opening, no effect with fully opaque cards,
    /// the login plunge, the climb out, then rest with the backdrop fully opaque.
    /// </summary>
    [AvaloniaFact]
    public async Task Les_transitions_menent_l_ecran_des_effets_de_l_ouverture_au_plongeon_de_connexion_puis_au_repos()
    {
        var (fenetre, _, temps, _) = await Ouvrir();
        EcranDesEffets ecran = fenetre.Ecran!;
        Assert.Equal(EffetDeLaFenetre.Ouverture, ecran.Effet);

        Attendre(temps, FrameRules.OpeningEnd + 0.1);
        Assert.Equal(EffetDeLaFenetre.Aucun, ecran.Effet);
        Assert.Equal(1, ecran.OpaciteDesCartes);

        int poses = 0, plonges = 0, ressortis = 0;
        // The plunge callback runs as soon as the effect starts; the pose and climb-out callbacks
        // run once each, by the time FinDuNoir has passed.
        ecran.PlongerALaConnexion(new ConnectionPlunge(SceneTiming.ParDefaut, () => poses++, () => plonges++, () => ressortis++));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(EffetDeLaFenetre.PlongeonDeLaConnexion, ecran.Effet);
        Assert.Equal(1, plonges);

        Attendre(temps, SceneTiming.ParDefaut.FinDuNoir + 0.1);
        Assert.Equal(EffetDeLaFenetre.SortieDuTrou, ecran.Effet);
        Assert.Equal((1, 1), (poses, ressortis));

        Attendre(temps, SceneTiming.ParDefaut.DureeDeLaSortie + 0.1);
        Assert.Equal(EffetDeLaFenetre.Aucun, ecran.Effet);
        Assert.Equal(1, ecran.OpaciteDuDecor);
        fenetre.Close();
    }

    /// <summary>
    /// The buttons are found by their automation names.
    /// </summary>
    [AvaloniaFact]
    public async Task Reduire_puis_fermer_retient_la_fenetre_le_temps_de_la_dissipation()
    {
        var (fenetre, _, temps, _) = await Ouvrir();
        Attendre(temps, FrameRules.OpeningEnd + 0.1);

        Button reduire = Trouver<Button>(fenetre, b => Avalonia.Automation.AutomationProperties.GetName(b) == "MelvatoReduire");
        reduire.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(Avalonia.Controls.WindowState.Minimized, fenetre.WindowState);
        // The window is put back to Normal so that closing starts from a visible window.
        fenetre.WindowState = Avalonia.Controls.WindowState.Normal;
        Dispatcher.UIThread.RunJobs();

        bool fermee = false;
        fenetre.Closed += (_, _) => fermee = true;
        Button fermer = Trouver<Button>(fenetre, b => Avalonia.Automation.AutomationProperties.GetName(b) == "MelvatoFermer");
        fermer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Clicking close does not close the window at once: the Fermeture effect runs first, and
        // Closed fires only after ClosingEnd has passed.
        Assert.False(fermee);
        Assert.Equal(EffetDeLaFenetre.Fermeture, fenetre.Ecran!.Effet);

        Attendre(temps, FrameRules.ClosingEnd + 0.1);
        Assert.True(fermee);
    }

    [AvaloniaFact]
    public async Task La_taille_gardee_se_pose_a_l_ouverture_dans_l_ecran()
    {
        var (fenetre, _, _, _) = await Ouvrir();
        Avalonia.Platform.Screen ecran = fenetre.Screens.ScreenFromWindow(fenetre) ?? fenetre.Screens.Primary!;
        // The working area is in device pixels; dividing by the scaling gives the width in window
        // units.
        double largeurUtile = ecran.WorkingArea.Width / ecran.Scaling;

        // "1000 100" parses to 1000 by 100; the width is kept and the height is raised to
        // MinHeight.
        WindowPlacement? place = fenetre.PoserLaTailleGardee(WindowStateStore.ParseSize("1000 100")!.Value);
        Assert.NotNull(place);
        Assert.Equal((1000, fenetre.MinHeight), (fenetre.Width, fenetre.Height));

        // A width 500 past the usable width is cut down to that width, and the window moves to the
        // working area's left edge.
        fenetre.PoserLaTailleGardee(new Dimensions(largeurUtile + 500, 700));
        Assert.Equal(largeurUtile, fenetre.Width);
        Assert.Equal(ecran.WorkingArea.X, fenetre.Position.X);

        fenetre.Close();
    }

    [AvaloniaFact]
    public async Task Le_pointeur_dore_choisi_change_les_curseurs_de_la_fenetre()
    {
        var (fenetre, modele, _, _) = await Ouvrir();
        // The golden pointer is on at start; turning it off replaces the window's cursor object,
        // and turning it back on sets it golden again.
        Assert.True(fenetre.Curseurs.Dore);
        Avalonia.Input.Cursor? doree = fenetre.Cursor;

        modele.Pointeur.SetGolden(false);
        Assert.False(fenetre.Curseurs.Dore);
        Assert.NotSame(doree, fenetre.Cursor);

        modele.Pointeur.SetGolden(true);
        Assert.True(fenetre.Curseurs.Dore);
        fenetre.Close();
    }

    [AvaloniaFact]
    public async Task L_embleme_lance_la_commande_de_l_ecran_courant()
    {
        var (fenetre, modele, temps, _) = await Ouvrir();
        Attendre(temps, FrameRules.OpeningEnd + 0.1);
        // A separate login model on a fresh folder, with every callback a no-op.
        LoginViewModel connexion = new(new AuthService(ContentReader.ForAuth()), new LastEmailStore(Directory.CreateTempSubdirectory().FullName), new UserSession(),
            () => { }, () => { }, () => { }, _ => { });
        modele.ContentVm = connexion;
        Dispatcher.UIThread.RunJobs();

        EmblemeDuRendara embleme = Trouver<EmblemeDuRendara>(fenetre, _ => true);
        // The emblem takes its command from the current screen; invoking it through the automation
        // peer with empty fields sets the missing-fields error key.
        Assert.Same(connexion.CommandeDeLEmbleme, embleme.Command);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(embleme)).Invoke();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("LoginErrorFieldsRequired", connexion.ErrorMessage);

        // The step of the login screen sets the scene behind it.
        TableDuRendara table = Trouver<TableDuRendara>(fenetre, _ => true);
        // At first the table shows EnJeu; once a TOTP code is required it switches to
        // Identifiants.
        Assert.Equal(EcranDuRendara.EnJeu, table.Ecran);
        connexion.RequiresTotpCode = true;
        Assert.Equal(EcranDuRendara.Identifiants, table.Ecran);
        fenetre.Close();
    }

    /// <summary>
    /// The automation peer runs the button's command as a click would; the queued UI work then lets
    /// the view follow.
    /// </summary>
    private static void Invoquer(Button bouton)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(bouton)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Le_voile_hors_ligne_et_l_avertissement_de_demarrage_se_levent_par_leurs_boutons()
    {
        var (fenetre, modele, temps, _) = await Ouvrir();
        Attendre(temps, FrameRules.OpeningEnd + 0.1);

        modele.BootWarning = "avertissement";
        Dispatcher.UIThread.RunJobs();
        // Only the visible button bound to the dismiss command; dismissing clears the warning and
        // hides the button.
        Button ecarter = Trouver<Button>(fenetre, b => b.Command == modele.DismissBootWarningCommand && b.IsEffectivelyVisible);
        Invoquer(ecarter);
        Assert.Equal(string.Empty, modele.BootWarning);
        Assert.False(ecarter.IsEffectivelyVisible);

        // ReessaiPossible shows the reconnect button; invoking it clears the flag and puts the
        // login screen in place.
        modele.ReessaiPossible = true;
        Dispatcher.UIThread.RunJobs();
        Button reconnecter = Trouver<Button>(fenetre, b => b.Command == modele.SeReconnecterCommand && b.IsEffectivelyVisible);
        Invoquer(reconnecter);
        Assert.False(modele.ReessaiPossible);
        Assert.IsType<LoginViewModel>(modele.ContentVm);
        fenetre.Close();
    }

    [AvaloniaFact]
    public async Task Le_menu_des_langues_change_la_langue_son_code_et_le_fichier_lu_au_demarrage_suivant()
    {
        var (fenetre, _, _, dossier) = await Ouvrir();
        Button bouton = Trouver<Button>(fenetre, b => b.Name == "BoutonLangue");
        MenuFlyout menu = Assert.IsType<MenuFlyout>(bouton.Flyout);
        menu.ShowAt(bouton);
        Dispatcher.UIThread.RunJobs();
        // The text block inside the border marked MelvatoCodeDeLangue shows the language code; if
        // it is missing, the test fails with "code".
        TextBlock code = Trouver<Border>(bouton, b => b.Classes.Contains("MelvatoCodeDeLangue")).Child as TextBlock ?? throw new Xunit.Sdk.XunitException("code");

        foreach ((PreferenceDeLangue choix, string langue) in new[] { (PreferenceDeLangue.Anglais, "en"), (PreferenceDeLangue.Francais, "fr") })
        {
            // There is exactly one menu entry for each preference.
            MenuItem entree = menu.Items.OfType<MenuItem>().Single(i => Equals(i.CommandParameter, choix));
            entree.Command!.Execute(entree.CommandParameter);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(langue, Localizer.Langue);
            Assert.Equal(langue.ToUpperInvariant(), code.Text);
            // A new LanguageFile on the same folder reads back what the next start would read.
            Assert.Equal(choix, new LanguageFile(dossier).ReadLanguagePreference());
        }
        menu.Hide();
        fenetre.Close();
    }

    [AvaloniaFact]
    public async Task Sans_page_le_fond_de_la_fenetre_reste_l_image_fixe_et_le_cockpit_le_sait()
    {
        var (fenetre, _, temps, _) = await Ouvrir();
        Attendre(temps, FrameRules.OpeningEnd + 0.1);

        // With no page loaded, the live background stays hidden, the still image shows, and the
        // cockpit is told there is no live background.
        Assert.False(fenetre.FondVivant!.Montre);
        Assert.True(fenetre.ImageFixe!.IsVisible);
        Assert.False(fenetre.Cockpit!.FondVivant);
        fenetre.Close();
    }

    [Fact]
    public void Le_bilan_de_la_page_decide_du_fond_vivant_de_sa_transparence_et_de_sa_fenetre()
    {
        // A full state yields all three members true; each following line changes one flag to show
        // which members it clears.
        PageRenderState tout = new(PageChargee: true, Echec: false, EffetEnCours: false, EnJeu: false, FenetreALEcran: true, TransparenceObtenue: true);
        Assert.Equal(new BackdropState(true, true, true), BackdropCalculator.ComputeBackdrop(tout));
        // A failure clears everything: the default, all false.
        Assert.Equal(default, BackdropCalculator.ComputeBackdrop(tout with { Echec = true }));
        Assert.Equal(new BackdropState(false, false, true), BackdropCalculator.ComputeBackdrop(tout with { PageChargee = false }));
        Assert.Equal(new BackdropState(false, true, true), BackdropCalculator.ComputeBackdrop(tout with { EffetEnCours = true }));
        Assert.Equal(new BackdropState(false, true, true), BackdropCalculator.ComputeBackdrop(tout with { TransparenceObtenue = false }));
        // For example, EnJeu clears the first and third members but keeps the second: (false,
        // true, false).
        Assert.Equal(new BackdropState(false, true, false), BackdropCalculator.ComputeBackdrop(tout with { EnJeu = true }));
        Assert.Equal(new BackdropState(false, true, false), BackdropCalculator.ComputeBackdrop(tout with { FenetreALEcran = false }));
    }

    /// <remarks>
    /// La serrure ramène la fenêtre principale de la vie de bureau par IFrontWindow ; l'application sans tête
    /// n'en prend pas après son initialisation (Avalonia le refuse) : le test appelle la fenêtre par la même interface.
    /// </remarks>
    [AvaloniaFact]
    public async Task La_fenetre_reduite_qu_une_seconde_copie_rappelle_revient_devant()
    {
        var (fenetre, _, _, _) = await Ouvrir();
        fenetre.WindowState = Avalonia.Controls.WindowState.Minimized;
        Dispatcher.UIThread.RunJobs();

        ((IFrontWindow)fenetre).Raise();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Avalonia.Controls.WindowState.Normal, fenetre.WindowState);
        fenetre.Close();
    }

    /// <summary>La couleur d'un point de l'image que la fenêtre rend à présent.</summary>
    private static Avalonia.Media.Color PointRendu(MainWindow fenetre, Point point)
    {
        using Avalonia.Media.Imaging.WriteableBitmap image = Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(fenetre)!;
        using Avalonia.Platform.ILockedFramebuffer pixels = image.Lock();
        // Reads four bytes at row Y (RowBytes per row) plus four bytes per pixel at X; the
        // coordinates are truncated to whole pixels.
        return Avalonia.Media.Color.FromUInt32((uint)System.Runtime.InteropServices.Marshal.ReadInt32(pixels.Address,
            (int)point.Y * pixels.RowBytes + (int)point.X * 4));
    }

    [AvaloniaFact]
    public async Task L_embleme_se_peint_autour_du_logo_de_marque()
    {
        var (fenetre, _, temps, _) = await Ouvrir();
        Attendre(temps, FrameRules.OpeningEnd + 0.1);
        EmblemeDuRendara embleme = Trouver<EmblemeDuRendara>(fenetre, _ => true);
        // The emblem's centre, translated into window coordinates so it can be looked up in the
        // captured frame.
        Point centre = embleme.TranslatePoint(new Point(embleme.Bounds.Width / 2, embleme.Bounds.Height / 2), fenetre)!.Value;
        PointRendu(fenetre, centre); // la première capture ne rend pas encore la scène à jour
        Avalonia.Media.Color peint = PointRendu(fenetre, centre);

        embleme.IsVisible = false;
        Dispatcher.UIThread.RunJobs();
        // Hiding the emblem changes the colour at its centre, which shows the emblem was the thing
        // painted there.
        Assert.NotEqual(PointRendu(fenetre, centre), peint);
        fenetre.Close();
    }
}
