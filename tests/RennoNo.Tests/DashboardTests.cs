/*
 * Exercises the dashboard's view model and view against the shared in-process server: install,
 * background update checks, play with a server ticket and watching the game, alpha-key access,
 * game-folder choice, links, panels, menu, logout, sign-in reaching the dashboard and news. Poste
 * bundles one signed-in player's temporary data folder, session, installer and a game monitor
 * driven by a FakeTimeProvider, so timed checks and polls move only when a test calls Advance.
 * Tableau builds the dashboard with injectable folder, page and panel hooks.
 * DashboardLanguageTests sits in its own non-parallel collection because it changes the global
 * Localizer preference.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Auth;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Launcher;
using Launcher.Core;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using RennoNo.Localization;
using RennoNo.Services;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using RennoNo.Views.Rendara;
using Xunit;

namespace RennoNo.Tests;

/// <summary>The dashboard's jobs, through its view model, against the stand-in server.</summary>
public class DashboardTests
{
    /// <summary>One signed-in player's machine: data folder, session, installer and game watch.</summary>
    internal sealed class Poste : IDisposable
    {
        /// <summary>
        /// A prefixed temporary folder that Dispose deletes recursively; "profil" holds the token
        /// store and "jeu" the installer's data.
        /// </summary>
        public readonly string Donnees = Directory.CreateTempSubdirectory("rennono-tableau-").FullName;
        public readonly AuthService Auth = new(ContentReader.ForAuth());
        public readonly UserSession Session = new();
        /// <summary>
        /// A fake clock set to the current time; the dashboard's periodic check and the monitor's
        /// polling advance only when a test calls Advance.
        /// </summary>
        public readonly FakeTimeProvider Horloge = new(DateTimeOffset.UtcNow);
        public readonly LastEmailStore Magasin;
        public readonly GameInstaller Installation;
        public readonly GameMonitor Suivi;
        /// <summary>
        /// Read by the monitor's probe; volatile so that the probe sees the test clearing it.
        /// </summary>
        public volatile bool JeuOuvert = true;
        public int Deconnexions;
        public int Reglages;

        public Poste()
        {
            Magasin = new LastEmailStore(Path.Combine(Donnees, "profil"));
            Installation = new GameInstaller(ContentReader.ForInstaller(), new JwksSignatureVerifier(ContentReader.ForKeySet()),
                Path.Combine(Donnees, "jeu"));
            // The probe reports the game as running for as long as JeuOuvert is true.
            Suivi = new GameMonitor(_ => JeuOuvert, Horloge, _ => Task.FromResult(true));
        }

        /// <summary>
        /// Signs in directly through AuthService, skipping the login screen, and stores the tokens
        /// in the session and the store as a sign-in does.
        /// </summary>
        public static async Task<Poste> ConnecteAsync()
        {
            var comptes = (await StandInServer.Shared()).Services.GetRequiredService<ComptesDuServeur>();
            string email = $"pilote-{Guid.NewGuid():N}@exemple.test";
            comptes.Creer(email, "mot-de-passe", verifie: true);
            var p = new Poste();
            var reponse = await p.Auth.LoginAsync(email, "mot-de-passe");
            p.Session.StoreTokens(reponse.AccessToken, reponse.RefreshToken, reponse.ExpiresInSeconds, reponse.Email);
            p.Magasin.TryWriteToken(reponse.RefreshToken);
            return p;
        }

        /// <summary>Installs a game host by hand: a script that writes the arguments it was given.</summary>
        public string Installer()
        {
            // Writes a shell script that saves its first argument to ticket.txt, so a test can
            // read the ticket it was started with. SetUnixFileMode makes it executable for the
            // owner and is only supported on Unix-like systems.
            var jeu = Installation.InstallDirectory;
            Directory.CreateDirectory(jeu);
            var exe = Path.Combine(jeu, "jeu.sh");
            File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s' \"$1\" > '{Path.Combine(Donnees, "ticket.txt")}'\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var stockage = Path.Combine(Donnees, "jeu");
            // The marker files go into the installer's data folder: the executable's relative
            // name, version 1.0.0, and the script's SHA-256 as uppercase hex. Changing the script
            // afterwards makes the stored hash disagree.
            File.WriteAllText(Path.Combine(stockage, GameInstaller.ExecutablePathFileName), "jeu.sh");
            File.WriteAllText(Path.Combine(stockage, GameInstaller.VersionFileName), "1.0.0");
            File.WriteAllText(Path.Combine(stockage, GameInstaller.ExecutableShaFileName),
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe))));
            return exe;
        }

        /// <summary>
        /// Hooks a test leaves out default to a picker that returns no folder, and to folder and
        /// page openers that report failure. TextesAcceptes always reports the legal texts as
        /// accepted.
        /// </summary>
        public DashboardViewModel Tableau(PanelStore? panneaux = null, Func<string?, Task<string?>>? dossier = null,
            Func<string, Task<bool>>? ouvrirUnDossier = null, Func<Uri, Task<bool>>? ouvrirLaPage = null, AuthService? auth = null) =>
            new(Session, Magasin, Installation, auth ?? Auth, new CatalogClient(ContentReader.ForCatalog()),
                () => Deconnexions++, () => Reglages++, horloge: Horloge, suiviDuJeu: Suivi)
            {
                TextesAcceptes = () => true,
                Panneaux = panneaux ?? PanelStore.CreateEmpty(),
                DemanderUnDossier = dossier ?? (_ => Task.FromResult<string?>(null)),
                OuvrirUnDossier = ouvrirUnDossier ?? (_ => Task.FromResult(false)),
                OuvrirLaPage = ouvrirLaPage ?? (_ => Task.FromResult(false)),
            };

        /// <summary>
        /// Deletes everything under Donnees, including the profile, game and ticket files.
        /// </summary>
        public void Dispose() => Directory.Delete(Donnees, true);
    }

    /// <summary>Passes every request on to the stand-in, except the game ticket, which it refuses with a 403.</summary>
    private sealed class TicketRefuse() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only requests whose path ends with /auth/ticket get a 403 with no body; every other
        /// request goes through the inner HttpClientHandler to the server.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => request.RequestUri!.AbsolutePath.EndsWith("/auth/ticket", StringComparison.Ordinal)
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden))
                : base.SendAsync(request, cancellationToken);
    }

    /// <summary>Publishes the game's news on the stand-in: each item as the news file writes it.</summary>
    internal static async Task Publier(params string[] nouvelles) =>
        (await StandInServer.Shared()).Services.GetRequiredService<NouvellesPubliees>().Nouvelles = [.. nouvelles.Select(n => JsonNode.Parse(n))];

    /// <summary>
    /// Three news items, newest first, each with a French and an English title and sentence; the
    /// language test expects the titles in this order.
    /// </summary>
    internal static readonly string[] TroisNouvelles =
    [
        """{"date":"2026-12-15","fr":{"titre":"Serveur alpha ouvert","phrase":"Les testeurs peuvent rejoindre la partie."},"en":{"titre":"Alpha server open","phrase":"Testers can join the game."}}""",
        """{"date":"2026-12-08","fr":{"titre":"Nouvelle version","phrase":"Corrections de la carte et du son."},"en":{"titre":"New build","phrase":"Map and sound fixes."}}""",
        """{"date":"2026-12-01","fr":{"titre":"Carte agrandie","phrase":"Une nouvelle région est ouverte."},"en":{"titre":"Bigger map","phrase":"A new region is open."}}""",
    ];

    /// <summary>
    /// Polls up to 250 × 20 ms (about five seconds), then asserts once more, so a timeout fails on
    /// the condition itself.
    /// </summary>
    internal static async Task Attendre(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task Install_MainButtonStartsTheInstaller_WhichStopsAtTheBlankAuthorizationScheme()
    {
        using var p = await Poste.ConnecteAsync();
        using var tableau = p.Tableau();
        // The new account has nothing installed, so the main button starts the installer.
        Assert.Equal(EtatJeu.NonInstalle, tableau.Etat);

        await tableau.PrimaryActionCommand.ExecuteAsync(null);

        // StringTable.SchemaDAutorisation() reads as "": the manifest request can't be built.
        Assert.False(tableau.IsWorking);
        Assert.Equal(TonStatut.Erreur, tableau.Ton);
        Assert.Equal(EtatJeu.NonInstalle, tableau.Etat);
        // After the failure, no file other than those named "game-" is left anywhere under the
        // root.
        Assert.DoesNotContain(Directory.GetFiles(p.Installation.Dossier.Racine.Chemin, "*", SearchOption.AllDirectories),
            f => !Path.GetFileName(f).StartsWith("game-", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Update_BackgroundCheckRunsAtStartAndEveryFiveMinutes_AndANewerVersionIsAnUpdate()
    {
        using var p = await Poste.ConnecteAsync();
        var parent = Path.Combine(p.Donnees, "disque");
        // The chosen root is a subfolder of "disque", so deleting "disque" below removes it.
        Directory.CreateDirectory(Path.Combine(parent, "racine"));
        // A folder chosen on an earlier run (choosing one now is refused: see GameFolder_ test).
        File.WriteAllText(Path.Combine(p.Donnees, "jeu", DataFolder.FichierDuChoix), Path.Combine(parent, "racine"));
        // The check at start reads the folder before its first await, inside the constructor.
        using var tableau = p.Tableau();

        // The disk goes away: the screen learns it at the next check, five minutes on.
        Directory.Delete(parent, true);
        // Four minutes is short of the interval, so the state is unchanged. The delay gives any
        // check that runs too early time to show up before the assertion.
        Assert.NotEqual(EtatJeu.DossierIntrouvable, tableau.Etat);
        p.Horloge.Advance(TimeSpan.FromMinutes(4));
        await Task.Delay(100);
        Assert.NotEqual(EtatJeu.DossierIntrouvable, tableau.Etat);
        // One more minute reaches five, and the next check finds the folder missing.
        p.Horloge.Advance(TimeSpan.FromMinutes(1));
        await Attendre(() => tableau.Etat == EtatJeu.DossierIntrouvable);

        // Suffixes on a higher core version still count as newer, an equal version does not, and
        // the non-numeric "nightly" counts as newer than "0".
        Assert.True(GameInstaller.IsNewerVersion("1.2.0-beta.4+abc", "1.1.9"));
        Assert.False(GameInstaller.IsNewerVersion("1.1.9", "1.1.9"));
        Assert.True(GameInstaller.IsNewerVersion("nightly", "0"));
    }

    [Fact]
    public async Task Play_VerifiesTheExecutable_StartsTheGameWithTheServersTicket_WatchesIt_AndAChangedExecutableBlocksIt()
    {
        using var p = await Poste.ConnecteAsync();
        var exe = p.Installer();
        using var tableau = p.Tableau();
        // The hand-installed script makes the dashboard start up to date.
        Assert.Equal(EtatJeu.AJour, tableau.Etat);

        await tableau.PrimaryActionCommand.ExecuteAsync(null);

        // The state changes to in-game at once, but the script writes its ticket later, so the
        // test waits until the file is non-empty before checking that it holds 32 uppercase hex
        // digits.
        Assert.Equal(EtatJeu.EnJeu, tableau.Etat);
        var recu = Path.Combine(p.Donnees, "ticket.txt");
        await Attendre(() => File.Exists(recu) && new FileInfo(recu).Length > 0);
        Assert.Matches("^[0-9A-F]{32}$", File.ReadAllText(recu));

        // The monitor sees the game closed at its next poll, one PollInterval on the fake clock,
        // and the state returns to up to date.
        p.JeuOuvert = false;
        p.Horloge.Advance(GameMonitor.PollInterval);
        await Attendre(() => tableau.Etat == EtatJeu.AJour);

        File.Delete(recu);
        // Appending to the script breaks its recorded hash. Play is refused with the error tone,
        // an update is offered and the game is not started, so the ticket file never comes back.
        File.AppendAllText(exe, "# modifié\n");
        await tableau.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(TonStatut.Erreur, tableau.Ton);
        Assert.True(tableau.UpdateAvailable);
        Assert.NotEqual(EtatJeu.EnJeu, tableau.Etat);
        Assert.False(File.Exists(recu));
    }

    [Fact]
    public async Task Play_ATicketRefusedWith403ShowsTheAccessState_WhereAKeyTheServerNeverIssuedIsRefused_AndOneItHoldsIsAccepted()
    {
        using var p = await Poste.ConnecteAsync();
        var cle = $"ALPHA-{Guid.NewGuid():N}";
        (await StandInServer.Shared()).Services.GetRequiredService<ClesAlpha>().Donner([cle]);
        p.Installer();
        // Routes this client through TicketRefuse, so every ticket request fails with 403 whatever
        // the account.
        var auth = new AuthService(new HttpClient(new TicketRefuse()) { BaseAddress = ContentReader.ForAuth().BaseAddress });
        using var tableau = p.Tableau(auth: auth);

        await tableau.PrimaryActionCommand.ExecuteAsync(null);
        // The 403 puts the dashboard in the access-required state with key entry shown.
        Assert.Equal(EtatJeu.AccesRequis, tableau.Etat);
        Assert.True(tableau.SaisieCleVisible);

        // A key the server never issued gives a warning tone, leaves the state unchanged and does
        // not leave activation running.
        tableau.CleAlpha = "ALPHA-0000-0000";
        await tableau.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(TonStatut.Avertissement, tableau.Ton);
        Assert.Equal(EtatJeu.AccesRequis, tableau.Etat);
        Assert.False(tableau.ActivationEnCours);

        // The issued key gives the success tone, brings the state back to up to date and clears
        // the entry.
        tableau.CleAlpha = cle;
        await tableau.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(TonStatut.Succes, tableau.Ton);
        Assert.Equal(EtatJeu.AJour, tableau.Etat);
        Assert.Empty(tableau.CleAlpha);
    }

    [Fact]
    public async Task GameFolder_ChooseResetRetryOpen_AndReclaimingArchives()
    {
        using var p = await Poste.ConnecteAsync();
        var ailleurs = Directory.CreateDirectory(Path.Combine(p.Donnees, "ailleurs")).FullName;
        string? ouvert = null;
        using var tableau = p.Tableau(dossier: _ => Task.FromResult<string?>(ailleurs),
            ouvrirUnDossier: d => { ouvert = d; return Task.FromResult(true); });
        // With no folder chosen yet, the choose box is shown.
        Assert.True(tableau.ChoixDuDossierVisible);

        // PathValidator judges the picked folder: its normal form starts with a hidden string that
        // reads as "", so the path it hands on is no longer absolute and every choice is refused.
        await tableau.ChoisirUnDossierCommand.ExecuteAsync(null);
        Assert.False(p.Installation.Dossier.EstChoisi);
        Assert.Equal(TonStatut.Avertissement, tableau.Ton);
        // Calling Choose directly exposes the refusal reason, and the refused folder is left
        // empty.
        Assert.Equal(MotifDeRefus.Illisible, p.Installation.Dossier.Choose(ailleurs, false, null, false).Refus!.Motif);
        Assert.Empty(Directory.GetFileSystemEntries(ailleurs));

        // A folder chosen on an earlier run.
        File.WriteAllText(Path.Combine(p.Donnees, "jeu", DataFolder.FichierDuChoix), ailleurs);
        await tableau.ReessayerLeDossierCommand.ExecuteAsync(null);
        Assert.StartsWith(ailleurs, tableau.CheminDuJeu);
        Assert.True(tableau.DossierParDefautVisible);

        // Going back to the default succeeds, and a retry then finds nothing installed there.
        await tableau.RevenirAuDossierParDefautCommand.ExecuteAsync(null);
        Assert.False(p.Installation.Dossier.EstChoisi);
        Assert.Equal(TonStatut.Succes, tableau.Ton);
        await tableau.ReessayerLeDossierCommand.ExecuteAsync(null);
        Assert.Equal(EtatJeu.NonInstalle, tableau.Etat);

        // After a hand install, a retry reports up to date, and opening the folder passes the
        // install directory to the hook.
        p.Installer();
        await tableau.ReessayerLeDossierCommand.ExecuteAsync(null);
        Assert.Equal(EtatJeu.AJour, tableau.Etat);
        await tableau.OuvrirLeDossierDuJeuCommand.ExecuteAsync(null);
        Assert.Equal(p.Installation.InstallDirectory, ouvert);

        var racine = p.Installation.Dossier.Racine.Chemin;
        File.WriteAllBytes(Path.Combine(racine, "archive-0-9-0"), new byte[1000]);
        File.WriteAllText(Path.Combine(racine, "notes.txt"), "garde");
        // Reclaiming with "archive-1-0-0" returns 1000, the size of the older archive, and leaves
        // the unrelated notes.txt.
        Assert.Equal(1000, p.Installation.ReclaimDiskSpace("archive-1-0-0"));
        Assert.True(File.Exists(Path.Combine(racine, "notes.txt")));
    }

    [Fact]
    public async Task LinksPanelsMenuSettingsAndLogout()
    {
        using var p = await Poste.ConnecteAsync();
        var fichier = Path.Combine(p.Donnees, "panneaux.txt");
        Uri? page = null;
        // The panel store is backed by a file, so a new PanelStore on the same file shows what was
        // saved.
        using var tableau = p.Tableau(panneaux: new PanelStore(fichier), ouvrirLaPage: u => { page = u; return Task.FromResult(true); });

        await tableau.OuvrirUnePageDuSiteCommand.ExecuteAsync(PageDuSite.Confidentialite);
        // The page hook receives the privacy page for the current language, and IsSitePage accepts
        // that URI.
        Assert.Equal(SitePages.PageUri(PageDuSite.Confidentialite, Localizer.Langue), page);
        Assert.True(SitePages.IsSitePage(page));

        // The donation links are hidden strings: no block, and no donation opens even with the box ticked.
        tableau.CaseMajeurCochee = true;
        Assert.False(tableau.SoutienVisible);
        Assert.False(tableau.DonnerParPayPalCommand.CanExecute(null));

        // Toggling the journal collapses it and saves it to the file; a second toggle removes it
        // from the file.
        tableau.BasculerLePanneauCommand.Execute(PanneauxDuTableau.Journal);
        Assert.True(tableau.JournalReplie);
        Assert.True(new PanelStore(fichier).Has(PanneauxDuTableau.Journal));
        tableau.BasculerLePanneauCommand.Execute(PanneauxDuTableau.Journal);
        Assert.False(new PanelStore(fichier).Has(PanneauxDuTableau.Journal));

        // Opening settings from the menu closes the menu and calls the settings callback once.
        tableau.BasculerLeMenuCommand.Execute(null);
        Assert.True(tableau.MenuOuvert);
        tableau.OpenSettingsCommand.Execute(null);
        Assert.False(tableau.MenuOuvert);
        Assert.Equal(1, p.Reglages);

        // No game was launched, so logout happens at once with no confirmation: the callback runs
        // once, the session closes and the stored token is deleted.
        await tableau.LogoutCommand.ExecuteAsync(null);
        Assert.Equal(1, p.Deconnexions);
        Assert.False(p.Session.IsLoggedIn);
        Assert.False(p.Magasin.TryReadToken(out _));
    }

    [AvaloniaFact]
    public async Task SignIn_TheTextsAcceptedAResumedSessionReachesTheDashboard()
    {
        using var p = await Poste.ConnecteAsync();
        var demarrage = new LauncherUpdater(p.Installation,
            new UpdateService(ContentReader.ForLauncher(), new JwksSignatureVerifier(ContentReader.ForKeySet()), KeyRing.EnTransition)
            { DossierDuLauncher = p.Donnees }, () => true);
        // One text to accept before the session (in the store's fallback language, a hidden string).
        var textes = new AcceptanceStore(p.Donnees, [LegalTextCatalog.Courants[0] with { Langue = Resources.StringTable.StringSlot819() }]);
        // The window gets a new, empty session while the store holds the refresh token, so
        // reaching the dashboard means the session was resumed from that token.
        var contexte = new LauncherContext(p.Auth, p.Magasin, new UserSession(), p.Installation, demarrage,
            new CatalogClient(ContentReader.ForCatalog()), new ReportUploader(ContentReader.ForReports(), p.Session),
            new LanguageFile(p.Donnees), textes);
        var fenetre = new MainWindowViewModel(contexte);

        // Polls like Attendre but drains the dispatcher on each round, and does not assert on
        // timeout.
        async Task AttendreLEcran(Func<object?, bool> ecran)
        {
            for (var i = 0; i < 250 && !ecran(fenetre.ContentVm); i++)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
            }
        }

        await AttendreLEcran(e => e is TextesAAccepterViewModel);
        Assert.IsType<TextesAAccepterViewModel>(fenetre.ContentVm).AccepterCommand.Execute(null);
        // After acceptance the window may show a test agreement first; if it does, PlusTard puts
        // it off.
        await AttendreLEcran(e => e is DashboardViewModel or AccordDeTestViewModel);
        if (fenetre.ContentVm is AccordDeTestViewModel accord)
        {
            accord.PlusTardCommand.Execute(null);
        }

        var tableau = Assert.IsType<DashboardViewModel>(fenetre.ContentVm);
        // The resumed session carries the original sign-in's email, and nothing is installed yet.
        Assert.Equal(p.Session.Email, tableau.Email);
        Assert.Equal(EtatJeu.NonInstalle, tableau.Etat);
        // The window created this dashboard, so the test disposes it by hand.
        tableau.Dispose();
    }

    [AvaloniaFact]
    public async Task View_ShowsTheDashboardsNamedPiecesBoundToItsViewModel()
    {
        using var p = await Poste.ConnecteAsync();
        await Publier(TroisNouvelles);
        using var tableau = p.Tableau();
        // Reads the published news before the view binds to it.
        await tableau.LireLesNouvellesAsync(new NewsClient(ContentReader.ForLauncher()));
        var vue = new DashboardView { DataContext = tableau };
        // A fixed 1280 × 800 window, so the layout decides visibility as it would on a normal
        // screen.
        var fenetre = new Window { Content = vue, Width = 1280, Height = 800 };
        fenetre.Show();
        Dispatcher.UIThread.RunJobs();

        // Named parts are exposed as view properties; the map's folder button is bound to the very
        // same command instance.
        Assert.Same(tableau.ChoisirUnDossierCommand, vue.ChoisirLeDossierDeLaCarte!.Command);
        Assert.True(vue.ChoisirLeDossierDeLaCarte.IsEffectivelyVisible);
        Assert.True(vue.PlaceDuBandeauDesNouvelles!.IsEffectivelyVisible);
        // The dashboard's items stay hidden until the menu opens; one toggle shows them.
        Assert.False(vue.PostesDuTableau!.IsEffectivelyVisible);

        tableau.BasculerLeMenuCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(vue.PostesDuTableau.IsEffectivelyVisible);
        fenetre.Close();
    }
}

/// <summary>Switches the launcher's language, so it runs alone, after the tests that run in parallel.</summary>
[CollectionDefinition(nameof(DashboardLanguageTests), DisableParallelization = true)]
[Collection(nameof(DashboardLanguageTests))]
public class DashboardLanguageTests
{
    [Fact]
    public async Task News_TheDashboardShowsTheNewsFileInTheChosenLanguage_AndItsJournalTheFeed()
    {
        using var p = await DashboardTests.Poste.ConnecteAsync();
        await DashboardTests.Publier(DashboardTests.TroisNouvelles);
        using var tableau = p.Tableau();
        await tableau.LireLesNouvellesAsync(new NewsClient(ContentReader.ForLauncher()));
        // The journal counts the launcher's feed, fetched once the dashboard is built (its count text,
        // NombreEntrees, is formatted from hidden strings and reads as "").
        await DashboardTests.Attendre(() => tableau.HasNews);
        // All three published items arrive.
        Assert.Equal(3, tableau.News.Count);
        // One malformed item spoils the whole feed: the journal gets nothing from it.
        await DashboardTests.Publier([.. DashboardTests.TroisNouvelles, "3"]);
        // A fourth item that is a bare number makes the catalog fetch return an empty list.
        Assert.Empty(await new CatalogClient(ContentReader.ForCatalog()).FetchAsync());
        // Saves the global preference and restores it in finally, so later tests see the original
        // language.
        var avant = Localizer.Preference;
        try
        {
            Localizer.SetPreference(PreferenceDeLangue.Anglais);
            // Changing the preference switches the titles of the items already read to the chosen
            // language, without fetching again.
            Assert.Equal(["Alpha server open", "New build", "Bigger map"], tableau.Nouvelles.Select(n => n.Titre));
            Localizer.SetPreference(PreferenceDeLangue.Francais);
            Assert.Equal("Serveur alpha ouvert", tableau.Nouvelles[0].Titre);
            // The date string of the first item is parsed into a DateOnly.
            Assert.Equal(new DateOnly(2026, 12, 15), tableau.Nouvelles[0].Date);
            Assert.True(tableau.NouvellesVisibles);
        }
        finally
        {
            Localizer.SetPreference(avant);
        }
    }
}
