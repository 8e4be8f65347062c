/*
 * Drives the launcher's account flows from end to end against the shared in-process server,
 * through the real view models and services: resuming a stored session, password and two-factor
 * sign-in, registration with email verification, password reset, TOTP enrolment, logout, account
 * settings and token refresh. Each test makes its own account with a fresh random address and its
 * own Poste, so tests share the server but never an account, a token or a folder. Account state
 * such as TOTP is set directly on the server through ComptesDuServeur, while the client side only
 * goes through AuthService. Headless tests show the real views so that codes typed into CodeEntry
 * boxes reach the view model through its bindings.
 */
using Auth;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RennoNo.Controls;
using Launcher;
using Launcher.Core;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using RennoNo.Services;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using RennoNo.Views.Rendara;
using Xunit;

namespace RennoNo.Tests;

/// <summary>Sign-in and account jobs, through the program's view models, against the stand-in server.</summary>
public class AuthTests
{
    /// <summary>
    /// One client machine: an auth client, a fresh temporary folder for the token and last-email
    /// store, and an empty session. Field initializers run before the constructor body, so Dossier
    /// already exists when Magasin is built from it.
    /// </summary>
    private sealed class Poste
    {
        public readonly AuthService Auth = new(ContentReader.ForAuth());
        public readonly string Dossier = Directory.CreateTempSubdirectory().FullName;
        public readonly LastEmailStore Magasin;
        public Poste() => Magasin = new(Dossier);
        public readonly UserSession Session = new();
    }

    /// <summary>
    /// Resolves the account registry from the shared server's service container; tests change
    /// accounts here directly instead of going through the HTTP API.
    /// </summary>
    private static async Task<ComptesDuServeur> ServeurAsync() =>
        (await StandInServer.Shared()).Services.GetRequiredService<ComptesDuServeur>();

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each call yields a new address and
    /// tests running in parallel never reuse an account.
    /// </summary>
    private static string Courriel() => $"pilote-{Guid.NewGuid():N}@exemple.test";

    /// <summary>
    /// Computes the current code from the account's Base32 secret with Otp.NET's defaults
    /// (30-second step, six digits), the same code an authenticator app would show at this moment.
    /// </summary>
    private static string CodeTotp(ComptesDuServeur.Compte c) =>
        new Totp(Base32Encoding.ToBytes(c.SecretTotp)).ComputeTotp();

    /// <summary>
    /// Callbacks the test does not watch are no-ops; succes counts entries to the dashboard and
    /// inactif receives the email of an unverified account.
    /// </summary>
    private static LoginViewModel Connexion(Poste p, Action? succes = null, Action<string>? inactif = null) =>
        new(p.Auth, p.Magasin, p.Session, succes ?? (() => { }), () => { }, () => { }, inactif ?? (_ => { }));

    /// <summary>Shows the screen's view on its view model, as the main window would.</summary>
    private static Window Montrer(Control vue, ViewModelBase modele)
    {
        // The view inherits the window's DataContext, so its bindings reach the view model as they
        // would in the main window.
        var fenetre = new Window { Content = vue, DataContext = modele };
        fenetre.Show();
        return fenetre;
    }

    /// <summary>Types (pastes) a code into the visible code boxes of the view, as a player would.</summary>
    private static void TaperLeCode(Window fenetre, string code)
    {
        // Draining the dispatcher and running layout realizes the templates, so the CodeEntry and
        // its inner TextBox exist before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();
        fenetre.UpdateLayout();
        // Single with IsEffectivelyVisible picks the one code box currently shown, such as the
        // TOTP box or the recovery box; it throws if none or more than one is visible. The first
        // TextBox gets the whole code at once, as a paste would.
        fenetre.GetVisualDescendants().OfType<CodeEntry>().Single(c => c.IsEffectivelyVisible)
            .GetVisualDescendants().OfType<TextBox>().First().Text = code;
        // A second drain lets the binding push the text into the view model before the caller
        // submits.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Signs in on a fresh Poste and fails the test with the view model's error message if the
    /// session did not open. Used to set up a signed-in client, or to prove that a password now
    /// works.
    /// </summary>
    private static async Task<Poste> ConnecteAsync(string email, string motDePasse)
    {
        var p = new Poste();
        var login = Connexion(p);
        login.Email = email;
        login.Password = motDePasse;
        await login.LoginAsync();
        Assert.True(p.Session.IsLoggedIn, login.ErrorMessage);
        return p;
    }

    [Fact]
    public async Task Resume_OpensWithTheStoredToken_AndKeepsTheRotatedOne()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        serveur.Creer(email, "mot-de-passe", verifie: true);
        // This first sign-in only supplies a refresh token; its Poste plays the part of an earlier
        // run of the launcher.
        var ancien = await ConnecteAsync(email, "mot-de-passe");

        // A new Poste holding nothing but the stored token acts as a fresh start of the launcher.
        var p = new Poste();
        p.Magasin.TryWriteToken(ancien.Session.RefreshToken!);
        Assert.Equal(IssueDeReprise.Ouverte, await new SessionResumeService(p.Auth, p.Magasin, p.Session).ResumeAsync());
        Assert.Equal(email, p.Session.Email);
        // Resuming must rotate the token: the stored value equals the session's new token and
        // differs from the one that was used to resume.
        Assert.True(p.Magasin.TryReadToken(out var tourne) && tourne == p.Session.RefreshToken && tourne != ancien.Session.RefreshToken);
        // The rotated token is also written, as the whole content, to the file named by
        // RefreshTokenFileName in the store's folder.
        Assert.Equal(tourne, File.ReadAllText(Path.Combine(p.Dossier, LauncherConstants.RefreshTokenFileName)));

        // A token whose roles come as a list keeps nothing of the identity read before it.
        p.Session.StoreTokens("e30." + Convert.ToBase64String("{\"role\":[\"pilote\"]}"u8) + ".signature", tourne, 60);
        // The session does not keep the user id or email from the earlier token; they fall back to
        // Guid.Empty and null.
        Assert.Equal(Guid.Empty, p.Session.UserId);
        Assert.Null(p.Session.Email);
    }

    [AvaloniaFact]
    public async Task Login_WithPassword_ThenTotp_ThenRecoveryCode_AndWrongPassword()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        var compte = serveur.Creer(email, "secret-1", verifie: true);

        var p = new Poste();
        int entrees = 0;
        var login = Connexion(p, () => entrees++);
        login.Email = email;
        // A wrong password flags the credentials, sets the error tone and leaves the session
        // closed, and the success callback is not called.
        login.Password = "faux";
        await login.LoginAsync();
        Assert.True(login.IdentifiantsEnErreur);
        Assert.Equal(TonStatut.Erreur, login.Ton);
        Assert.False(p.Session.IsLoggedIn);

        login.Password = "secret-1";
        await login.LoginAsync();
        // entrees counts calls to the success callback: exactly one after the right password.
        Assert.Equal(1, entrees);
        Assert.Equal(email, p.Session.Email);
        // The store remembers the last email that signed in; the next login view model starts with
        // it, as the Email check below shows.
        Assert.Equal(email, p.Magasin.ReadLastEmail());

        // With two-factor sign-in on: the TOTP step, then a recovery code with its notice and "continue".
        compte.SecretTotp = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        // Two-factor sign-in is turned on directly on the server's record. NouveauxCodesDeSecours
        // issues a fresh set of recovery codes and returns them for the last step.
        compte.TotpActif = true;
        var codes = ComptesDuServeur.NouveauxCodesDeSecours(compte);

        login = Connexion(p, () => entrees++);
        // The view is shown so that the TOTP code can be typed through its CodeEntry.
        var fenetre = Montrer(new LoginView(), login);
        login.Password = "secret-1";
        Assert.Equal(email, login.Email);
        await login.LoginAsync();
        // The password is accepted but the flow stops at the TOTP step without counting an entry.
        Assert.True(login.RequiresTotpCode);
        TaperLeCode(fenetre, CodeTotp(compte));
        // The command completes the sign-in without being awaited, so the loop polls up to 500 ×
        // 10 ms (about five seconds) for the second entry.
        login.CommandeDeLEmbleme.Execute(null);
        for (int i = 0; i < 500 && entrees < 2; i++) await Task.Delay(10);
        Assert.Equal(2, entrees);

        login = Connexion(p, () => entrees++);
        login.Password = "secret-1";
        await login.LoginAsync();
        // Switches the second step from the TOTP code to a recovery code.
        login.BasculerLeCodeDeSecours();
        login.CodeDeSecours = codes[0];
        await login.SubmitTotpCodeAsync();
        // A recovery-code sign-in does not enter at once. It shows the notice built for the codes
        // left, one fewer than were issued, and entrees stays at 2 until the player continues.
        Assert.True(login.ConnecteParUnCodeDeSecours);
        Assert.Equal(CodesDeSecoursAuLauncher.AvisApresUnCode(codes.Count - 1), login.InfoMessage);
        Assert.Equal(2, entrees);
        login.ContinuerApresLeCodeDeSecours();
        Assert.Equal(3, entrees);
    }

    [AvaloniaFact]
    public async Task Register_ThenVerifyEmail_WithTheMailedCode()
    {
        var serveur = await ServeurAsync();
        var p = new Poste();
        string email = Courriel();
        string? inscrit = null;
        // The second callback receives the registered email; its other argument is ignored.
        var inscription = new RegisterViewModel(p.Auth, () => { }, (e, _) => inscrit = e)
        {
            Email = email,
            Password = "mot-de-passe",
            ConfirmationDuMotDePasse = "mot-de-pass",
            TermsAccepted = true,
        };
        Montrer(new RegisterView(), inscription);
        // The confirmation differs by one letter, so the view model marks it wrong and the
        // register command is disabled.
        Assert.True(inscription.ConfirmationFausse);
        Assert.False(inscription.RegisterCommand.CanExecute(null));

        inscription.ConfirmationDuMotDePasse = "mot-de-passe";
        // A blank email is refused before the success callback, so inscrit stays null.
        inscription.Email = " ";
        await inscription.RegisterAsync();
        Assert.Null(inscrit);

        inscription.Email = email;
        await inscription.RegisterAsync();
        Assert.Equal(email, inscrit);

        // An unverified account sends login to the verification screen.
        string? aVerifier = null;
        // Signing in to an account that is not yet verified calls the inactive callback with its
        // email instead of opening a session.
        var login = Connexion(p, inactif: e => aVerifier = e);
        login.Email = email;
        login.Password = "mot-de-passe";
        await login.LoginAsync();
        Assert.Equal(email, aVerifier);

        string? verifie = null;
        var verification = new VerifyEmailViewModel(p.Auth, email, () => { }, e => verifie = e)
        {
            // BoiteAuxLettres returns what the server mailed to that address, here the
            // verification code; once it is used, a normal sign-in succeeds.
            Code = serveur.BoiteAuxLettres(email)!,
        };
        Montrer(new VerifyEmailView(), verification);
        await verification.VerifyAsync();
        Assert.Equal(email, verifie);
        await ConnecteAsync(email, "mot-de-passe");
    }

    [AvaloniaFact]
    public async Task ForgotPassword_RequestsThenConfirmsTheReset()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        serveur.Creer(email, "ancien", verifie: true);
        var p = new Poste();
        string? retour = null;
        var oubli = new ForgotPasswordViewModel(p.Auth, () => { }, m => retour = m) { Email = email };
        Montrer(new ForgotPasswordView(), oubli);

        // The request marks TokenSent, and the reset token is read from the server's mailbox in
        // the same way as the verification code.
        await oubli.RequestResetAsync();
        Assert.True(oubli.TokenSent);
        oubli.Token = serveur.BoiteAuxLettres(email)!;
        oubli.NewPassword = "nouveau";
        oubli.ConfirmationDuNouveauMotDePasse = "nouveau";
        await oubli.ConfirmResetAsync();

        // The return callback receives a message once the reset is confirmed, and signing in with
        // the new password proves the change reached the server.
        Assert.NotNull(retour);
        await ConnecteAsync(email, "nouveau");
    }

    [AvaloniaFact]
    public async Task TotpEnrollment_ConfirmsWithACodeFromTheSecret_AndShowsRecoveryCodes()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        var compte = serveur.Creer(email, "mot-de-passe", verifie: true);
        var p = await ConnecteAsync(email, "mot-de-passe");
        int fini = 0;
        // Enrolment gets access tokens through a RefreshService built on the same session and
        // store; the first callback counts completion.
        var enrolement = new TotpEnrollViewModel(p.Auth, p.Session, new RefreshService(p.Auth, p.Magasin, p.Session), () => fini++, () => { });
        var fenetre = Montrer(new TotpEnrollView(), enrolement);

        // Enrolment data arrives asynchronously after the view is shown, so the test polls for the
        // provisioning URI for up to about five seconds.
        for (int i = 0; i < 500 && string.IsNullOrEmpty(enrolement.ProvisioningUri); i++) await Task.Delay(10);
        // The secret shown for manual entry is the one the server now holds on the account, and a
        // QR code is built from it.
        Assert.Equal(compte.SecretTotp, enrolement.ManualSecret);
        Assert.NotNull(enrolement.QrCode);

        // A code computed from the displayed secret confirms enrolment, which proves that the
        // shown secret matches the server's.
        TaperLeCode(fenetre, new Totp(Base32Encoding.ToBytes(enrolement.ManualSecret)).ComputeTotp());
        await enrolement.ConfirmAsync();
        Assert.True(enrolement.EnrolledOnServer, enrolement.ErrorMessage);
        Assert.True(enrolement.AfficheLesCodes);
        // The shown codes must equal the server's codes joined by RecoveryCodeFormatter.
        Assert.Equal(RecoveryCodeFormatter.Join(compte.CodesDeSecours), enrolement.CodesDeSecours);

        // Acknowledging the codes calls the completion callback once and hides them.
        enrolement.JaiNoteMesCodes();
        Assert.Equal(1, fini);
        Assert.False(enrolement.AfficheLesCodes);
    }

    [Fact]
    public async Task Logout_WhileTheGameRuns_AsksFirst_CancelKeepsTheSession_ConfirmRevokesTheToken()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        serveur.Creer(email, "mot-de-passe", verifie: true);
        var p = await ConnecteAsync(email, "mot-de-passe");
        string jeton = p.Session.RefreshToken!;
        // The first delegate reports the launched game as running, so the dashboard treats the
        // game as open; no time provider is passed.
        var suivi = new GameMonitor(_ => true, null, _ => Task.FromResult(true));
        suivi.Launch("jeu");
        int sorties = 0;
        string racine = Directory.CreateTempSubdirectory().FullName;
        using var tableau = new DashboardViewModel(p.Session, p.Magasin,
            new GameInstaller(ContentReader.ForInstaller(), new JwksSignatureVerifier(ContentReader.ForKeySet()), racine),
            p.Auth, new CatalogClient(ContentReader.ForCatalog()), () => sorties++, () => { }, suiviDuJeu: suivi)
        {
            TextesAcceptes = () => true,
        };

        // With the game running, logout first opens a confirmation. Cancelling closes it and the
        // session stays open.
        await tableau.LogoutCommand.ExecuteAsync(null);
        Assert.True(tableau.ConfirmationDeDeconnexionOuverte);
        tableau.AnnulerLaDeconnexionCommand.Execute(null);
        Assert.False(tableau.ConfirmationDeDeconnexionOuverte);
        Assert.True(p.Session.IsLoggedIn);

        await tableau.LogoutCommand.ExecuteAsync(null);
        // Confirming signs out once, stops watching the game, clears the session and removes the
        // stored token.
        await tableau.ConfirmerLaDeconnexionCommand.ExecuteAsync(null);
        Assert.Equal(1, sorties);
        Assert.False(suivi.IsRunning);
        Assert.False(p.Session.IsLoggedIn);
        Assert.False(p.Magasin.TryReadToken(out _));
        // The server has revoked the old refresh token: refreshing with it now throws ApiException
        // with 401.
        var refus = await Assert.ThrowsAsync<ApiException>(() => p.Auth.RefreshAsync(jeton));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refus.StatusCode);
    }

    [AvaloniaFact]
    public async Task AccountSettings_ReadsState_RegeneratesCodes_DisablesTotp_DeletesTheAccount()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        var compte = serveur.Creer(email, "mot-de-passe", verifie: true);
        var p = await ConnecteAsync(email, "mot-de-passe");
        // TOTP is turned on after sign-in, on the server only, so the settings screen must learn
        // it from the server.
        compte.SecretTotp = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        compte.TotpActif = true;
        ComptesDuServeur.NouveauxCodesDeSecours(compte);
        int support = 0, dossier = 0, efface = 0;
        var reglages = new AccountSettingsViewModel(p.Auth, p.Session, new RefreshService(p.Auth, p.Magasin, p.Session),
            () => { }, () => { }, () => efface++)
        {
            Pointeur = Buffers.PointerController.CreateEmpty(),
            OuvrirLeSupport = () => support++,
            OuvrirLeDossier = () => { dossier++; return Task.FromResult(true); },
        };
        var fenetre = Montrer(new AccountSettingsView(), reglages);

        // Account state loads asynchronously; the test polls until it is known, then expects the
        // ten codes issued just above to remain.
        for (int i = 0; i < 500 && reglages.AccountStateUnknown; i++) await Task.Delay(10);
        Assert.True(reglages.TwoFactorEnabled);
        Assert.Equal(10, reglages.CodesDeSecoursRestants);

        // Regenerating asks for a current TOTP code, typed into the code box that the toggle makes
        // visible.
        reglages.ToggleRegenererLesCodesCommand.Execute(null);
        TaperLeCode(fenetre, CodeTotp(compte));
        await reglages.RegenererLesCodesAsync();
        Assert.Equal(RecoveryCodeFormatter.Join(compte.CodesDeSecours), reglages.CodesAffiches);
        reglages.JaiNoteMesCodesCommand.Execute(null);
        Assert.False(reglages.AfficheLesCodes);

        // Disabling TOTP takes the password. Afterwards both the screen and the server's record
        // show it off.
        reglages.ToggleDisableTotpConfirmCommand.Execute(null);
        reglages.DisableTotpPassword = "mot-de-passe";
        await reglages.DisableTotpAsync();
        Assert.False(reglages.TwoFactorEnabled);
        Assert.False(compte.TotpActif);

        // The support and folder actions only call the injected delegates, each counted once.
        reglages.ContacterLeSupportCommand.Execute(null);
        await reglages.OuvrirLeDossierDuJeuCommand.ExecuteAsync(null);
        Assert.Equal((1, 1), (support, dossier));

        reglages.ToggleDeleteConfirmCommand.Execute(null);
        // A wrong password leaves the account on the server and does not call the deletion
        // callback. The right password deletes it, and ParCourriel then returns null.
        reglages.DeletePassword = "faux";
        await reglages.DeleteAccountAsync();
        Assert.Equal(0, efface);
        Assert.NotNull(serveur.ParCourriel(email));
        reglages.DeletePassword = "mot-de-passe";
        await reglages.DeleteAccountAsync();
        Assert.Equal(1, efface);
        Assert.Null(serveur.ParCourriel(email));
    }

    /// <summary>
    /// Of these statuses only 400 counts as permanent. 408, 429, 500 and a missing status, as when
    /// no response arrives, are treated as passing failures.
    /// </summary>
    [Theory]
    [InlineData(400, true)]
    [InlineData(408, false)]
    [InlineData(429, false)]
    [InlineData(500, false)]
    [InlineData(null, false)]
    public void OnlyARefusal_NotAnOutage_IsPermanent(int? statut, bool permanent) =>
        Assert.Equal(permanent, SessionResumeService.IsPermanentHttpFailure(
            new HttpRequestException("", null, (System.Net.HttpStatusCode?)statut)));

    [Fact]
    public async Task Refresh_KeepsTheTokenThroughAnOutage_DropsItOnARefusal()
    {
        var p = new Poste();
        // The server has never issued this token, so it will refuse it.
        p.Magasin.TryWriteToken("jeton-inconnu");
        int perdue = 0;

        // Nothing listens on port 1: the server cannot be reached, and the token stays for later.
        var injoignable = new AuthService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
        // The unreachable server makes the refresh fail with false; the token stays stored and the
        // lost-session callback is not called.
        Assert.False(await new RefreshService(injoignable, p.Magasin, p.Session, () => perdue++).TryRefreshAsync());
        Assert.True(p.Magasin.TryReadToken(out _));

        // Awaited only so that the shared server is up before the next client calls it.
        await ServeurAsync();
        var refus = new RefreshService(p.Auth, p.Magasin, p.Session, () => perdue++);
        // The server refuses the unknown token, so no access token comes back, the stored token is
        // deleted and the lost-session callback fires exactly once.
        Assert.Null(await refus.GetAccessTokenAsync());
        Assert.False(p.Magasin.TryReadToken(out _));
        Assert.Equal(1, perdue);
    }

    [AvaloniaFact]
    public async Task AtStart_ARefusedStoredToken_IsDropped_LoginShows_AndTheAccountScreensAreReached()
    {
        var serveur = await ServeurAsync();
        string email = Courriel();
        serveur.Creer(email, "mot-de-passe", verifie: true);
        var p = new Poste();
        // A token the server never issued plays a revoked one found at start.
        p.Magasin.TryWriteToken("jeton-revoque");
        string donnees = Directory.CreateTempSubdirectory().FullName;
        var installation = new GameInstaller(ContentReader.ForInstaller(), new JwksSignatureVerifier(ContentReader.ForKeySet()), donnees);
        var demarrage = new LauncherUpdater(installation,
            new UpdateService(ContentReader.ForLauncher(), new JwksSignatureVerifier(ContentReader.ForKeySet()), KeyRing.EnTransition)
            { DossierDuLauncher = donnees }, () => true);
        // One legal text, copied from the current catalog with its language replaced, must be
        // accepted before sign-in; the acceptance store keeps its state in the data folder.
        var textes = new AcceptanceStore(donnees, [LegalTextCatalog.Courants[0] with { Langue = Resources.StringTable.StringSlot819() }]);
        var fenetre = new MainWindowViewModel(new LauncherContext(p.Auth, p.Magasin, p.Session, installation, demarrage,
            new CatalogClient(ContentReader.ForCatalog()), new ReportUploader(ContentReader.ForReports(), p.Session),
            new LanguageFile(donnees), textes));

        // Polls up to 250 × 20 ms (about five seconds), draining the dispatcher each time so
        // queued UI work moves on, then asserts the current screen's type.
        async Task<T> Ecran<T>() where T : class
        {
            for (var i = 0; i < 250 && fenetre.ContentVm is not T; i++)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
            }
            return Assert.IsType<T>(fenetre.ContentVm);
        }

        (await Ecran<TextesAAccepterViewModel>()).AccepterCommand.Execute(null);
        var login = await Ecran<LoginViewModel>();
        // By the time the login screen appears, the refused stored token has been deleted.
        Assert.False(p.Magasin.TryReadToken(out _));

        // Walks from login to forgot-password and back, then to register and back, checking that
        // each screen is reached.
        login.ForgotPasswordCommand.Execute(null);
        (await Ecran<ForgotPasswordViewModel>()).BackToLoginCommand.Execute(null);
        (await Ecran<LoginViewModel>()).GoToRegisterCommand.Execute(null);
        (await Ecran<RegisterViewModel>()).BackToLoginCommand.Execute(null);

        login = await Ecran<LoginViewModel>();
        login.Email = email;
        login.Password = "mot-de-passe";
        await login.LoginAsync();
        // After sign-in the window may show a test agreement before the dashboard; if it does,
        // PlusTard puts it off.
        for (var i = 0; i < 250 && fenetre.ContentVm is not (DashboardViewModel or AccordDeTestViewModel); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        (fenetre.ContentVm as AccordDeTestViewModel)?.PlusTardCommand.Execute(null);
        (await Ecran<DashboardViewModel>()).OpenSettingsCommand.Execute(null);
        (await Ecran<AccountSettingsViewModel>()).EnrollTotpCommand.Execute(null);
        (await Ecran<TotpEnrollViewModel>()).CancelCommand.Execute(null);
        await Ecran<AccountSettingsViewModel>();
        // Cancelling enrolment returns to settings, and the refresh token from the new sign-in is
        // stored.
        Assert.True(p.Magasin.TryReadToken(out _));
    }
}
