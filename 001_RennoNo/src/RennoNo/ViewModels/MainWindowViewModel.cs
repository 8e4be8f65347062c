using Auth;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Buffers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher;
using Launcher.Core;
using Localization;
using RennoNo.Effets;
using RennoNo.Localization;
using RennoNo.Services;
using RennoNo.Sons;

namespace RennoNo.ViewModels;

/// <summary>ViewModel racine : possède le contenu courant et la barre de statut.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>La version du launcher, affichée en bas du point d'entrée.</summary>
    public static string VersionLauncher { get; } = $"{AppInfo.VersionInformelle()} · v{AppInfo.Version()}";

    /// <summary>Pose un avis de démarrage, sans écraser celui qui est déjà affiché.</summary>
    private void AvertirAuDemarrage(string message)
    {
        if (string.IsNullOrEmpty(BootWarning))
        {
            BootWarning = message;
        }
    }

    /// <summary>L'emblème que propose l'écran courant, s'il en propose un ; <c>null</c> sinon.</summary>
    public IActionDeLEmbleme? Embleme => ContentVm as IActionDeLEmbleme;

    /// <summary>
    /// Choix de dossier déporté vers la vue (l'explorateur Avalonia n'est atteignable que là) : elle
    /// renvoie le dossier choisi, ou <c>null</c> si l'on a renoncé.
    /// </summary>
    public Func<string, Task<string?>>? SelecteurDeDossier { get; set; }

    /// <summary>
    /// Quitte l'application. Déporté de la vue (la fermeture de la fenêtre) vers ce point d'injection,
    /// comme <see cref="SelecteurDeDossier"/>.
    /// </summary>
    public Action Quitter { get; init; } = QuitterLeLauncher;

    private readonly AuthService _auth;
    private readonly LastEmailStore _tokenStore;
    private readonly UserSession _session;
    private readonly GameInstaller _installation;
    private readonly LauncherUpdater _demarrage;
    private readonly CatalogClient _news;
    private readonly NewsClient _nouvelles;
    private readonly ReportUploader _crashReporter;
    private readonly SessionResumeService _reprise;
    private readonly RefreshService _rafraichissement;
    private readonly LanguageFile _langueDuPoste;
    private readonly AcceptanceStore _textes;
    private readonly AcceptationService _accord;
    private readonly string? _avisDInstallation;
    private readonly GameMonitor _suiviDuJeu;
    private readonly PanelStore _panneaux;
    private FicheDuSupportViewModel? _ficheFermeePendantLEnvoi;
    private ViewModelBase? _retourDuSupport;
    private bool _rapportsEnvoyes;
    private EtatDeLaScene _scene;

    private static readonly object HautParleur = new();

    public Launcher.Core.MusicPlayer Musique { get; }
    public SoundPlayer Sons { get; }
    public PointerController Pointeur { get; }

    /// <summary>Sans piste au poste, icône et lien se rangent.</summary>
    public bool MusiquePresente => Musique.Presente;

    /// <summary>La musique peut-elle jouer sur ce poste.</summary>
    public bool MusiqueDisponible => Musique.Disponible;

    /// <summary>Pilote l'icône du bouton de la musique : le haut-parleur barré quand on l'a coupée.</summary>
    public bool MusiqueAllumee => Musique.Allumee;

    /// <summary>Le rôle du bouton, lu : l'info-bulle dit ce qu'un clic ferait.</summary>
    public string InfoDeLaMusique => !Musique.Disponible
        ? Localizer.Translate("common.music.indisponible")
        : Localizer.Translate(Musique.Allumee ? "common.music.couper" : "common.music.rallumer");

    /// <summary>Coupe ou rallume la musique.</summary>
    [RelayCommand]
    public void BasculerLaMusique()
    {
        Musique.Sync();
        Sons.Play(SonDuLauncher.Clic, HautParleur);
    }

    /// <summary>Le bouton et son info-bulle se redessinent quand l'état de la musique change.</summary>
    private void SignalerLaMusique()
    {
        OnPropertyChanged(nameof(MusiquePresente));
        OnPropertyChanged(nameof(MusiqueDisponible));
        OnPropertyChanged(nameof(MusiqueAllumee));
        OnPropertyChanged(nameof(InfoDeLaMusique));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Embleme))]
    private ViewModelBase? _contentVm;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReessayerCommand))]
    [NotifyCanExecuteChangedFor(nameof(SeReconnecterCommand))]
    private bool _reessaiPossible;

    [ObservableProperty]
    private string _bootWarning = string.Empty;

    private readonly SupportDraft _brouillonDuSupport = new();

    /// <summary>L'écran quitté est libéré s'il tient des ressources.</summary>
    partial void OnContentVmChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        (oldValue as IDisposable)?.Dispose();
    }

    public MainWindowViewModel() : this(LauncherContext.Create())
    {
    }

    public MainWindowViewModel(LauncherContext services)
    {
        ArgumentNullException.ThrowIfNull(services);

        _auth = services.Auth;
        _tokenStore = services.Jetons;
        _session = services.Session;
        _crashReporter = services.Rapporteur;
        _installation = services.Installation;
        _demarrage = services.Demarrage;
        _news = services.Actualites;
        _reprise = new SessionResumeService(_auth, _tokenStore, _session);
        _rafraichissement = new RefreshService(_auth, _tokenStore, _session);
        _accord = new AcceptationService(_auth, _rafraichissement);
        _langueDuPoste = services.Langue;
        _textes = services.Textes;
        _avisDInstallation = services.AvisDInstallation;
        Musique = services.Musique;
        Musique.EtatChange += (_, _) => SignalerLaMusique();
        Sons = services.Sons;
        _suiviDuJeu = services.SuiviDuJeu;
        _suiviDuJeu.Change += AuChangementDuJeu;
        _panneaux = services.Panneaux;
        _nouvelles = services.Nouvelles;
        Pointeur = services.Pointeur;
        _tokenStore.MigrateLegacyAddress();

        BootAsync();
    }

    private async Task BootAsync()
    {
        var demarrage = await _demarrage
            .UpdateAsync(new Progress<string>(msg => Message = msg))
            .ConfigureAwait(true);   // retour sur le thread UI pour pousser les callbacks

        // Le bandeau sobre de la session précédente, qu'on n'avait pas vu passer : il est là en premier.
        if (demarrage.EchecPrecedent is not null)
        {
            BootWarning = demarrage.EchecPrecedent;
        }
        if (demarrage.ErreurDeMiseAJour is not null)
        {
            AvertirAuDemarrage(Localizer.TranslateFormat("msg.miseajour.warning", ErrorClassifier.GetDisplayMessage(demarrage.ErreurDeMiseAJour)));
        }
        if (demarrage.MiseAJour is { } miseAJour)
        {
            switch (miseAJour.Status)
            {
                // Le stub s'est fait remplacer : on part, le lanceur réel prend le relais.
                case UpdateStatus.UpdateLaunched:
                    Message = Localizer.TranslateFormat("msg.miseajour.installee", miseAJour.Manifest?.Version);
                    Environment.Exit(0);
                    return;
                case UpdateStatus.UpToDate:
                    Message = Localizer.TranslateFormat("msg.miseajour.ajour", AppInfo.Version());
                    break;
                case UpdateStatus.CheckFailed:
                case UpdateStatus.DownloadFailed:
                case UpdateStatus.ShaMismatch:
                case UpdateStatus.ReplaceFailed:
                case UpdateStatus.VersionSkipped:
                    AvertirAuDemarrage(miseAJour.AvisDuBandeau);
                    break;
            }
        }

        if (_avisDInstallation is not null)
        {
            AvertirAuDemarrage(_avisDInstallation);
        }

        if (!_textes.IsEmpty())
        {
            MontrerLesTextes();
        }
        else
        {
            await ReprendreLaSessionAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Les textes à accepter bloquent le passage : ils se prennent avant la connexion.</summary>
    private void MontrerLesTextes()
    {
        Ton = TonStatut.Neutre;
        Message = string.Empty;

        ContentVm = new TextesAAccepterViewModel(
            _textes,
            garde => ApresLesTextesAsync(garde),
            onQuitter: () => Quitter());
    }

    private async Task ApresLesTextesAsync(bool garde)
    {
        if (!garde)
        {
            BootWarning = Localizer.Translate("msg.session.token_store_down");
        }

        ContentVm = null;
        await ReprendreLaSessionAsync().ConfigureAwait(true);
    }

    /// <summary>Se fermer nous-même, en rendant la main à l'hôte.</summary>
    private static void QuitterLeLauncher()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            bureau.Shutdown();
        }
    }

    private async Task ReprendreLaSessionAsync()
    {
        Ton = TonStatut.Neutre;
        Message = Localizer.Translate("msg.reprise.en_cours");

        IssueDeReprise issue = await _reprise.ResumeAsync().ConfigureAwait(true);

        switch (issue)
        {
            case IssueDeReprise.Ouverte:
                // L'accord d'abord : on attend sa lecture avant d'entrer.
                Task<AgreementReadResult> lecture = LireLAccordAsync();
                await lecture.ConfigureAwait(true);

                PoserApresLaConnexion(lecture);
                break;

            case IssueDeReprise.ServeurInjoignable:
                Ton = TonStatut.Avertissement;
                Message = Localizer.Translate("msg.network.unreachable");
                ReessaiPossible = true;
                break;

            default:
                ShowLogin();
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(ReessaiPossible))]
    public async Task ReessayerAsync()
    {
        ReessaiPossible = false;
        await ReprendreLaSessionAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(ReessaiPossible))]
    public void SeReconnecter()
    {
        ReessaiPossible = false;
        Ton = TonStatut.Neutre;
        ShowLogin();
    }

    // ============================================================
    //  Langue du launcher
    // ============================================================

    public string CodeDeLaLangue => Localizer.Langue.ToUpperInvariant();
    public bool LangueAutomatique => Localizer.Preference == PreferenceDeLangue.Automatique;
    public bool LangueFrancaise => Localizer.Preference == PreferenceDeLangue.Francais;
    public bool LangueAnglaise => Localizer.Preference == PreferenceDeLangue.Anglais;

    [RelayCommand]
    public void ChoisirLangue(PreferenceDeLangue preference)
    {
        bool plante = _langueDuPoste.WriteLanguagePreference(preference);
        Localizer.SetPreference(preference);
        Retraduire();

        if (!plante)
        {
            BootWarning = Localizer.Translate("msg.session.token_store_down");
        }
    }

    public override void Retraduire()
    {
        base.Retraduire();
        BootWarning = Localizer.Resolve(BootWarning);
        ContentVm?.Retraduire();
        OnPropertyChanged(nameof(InfoDeLaMusique));
    }

    [RelayCommand]
    public void DismissBootWarning()
    {
        BootWarning = string.Empty;
    }

    /// <summary>Une erreur inattendue : le launcher l'annonce, et ne se fige pas.</summary>
    public void SignalerErreurInattendue(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        BootWarning = Localizer.Translate("launcher.crash.friendly");
    }

    /// <param name="infoMessage">Message informatif affiché en haut du login (ex : retour après vérif email ou reset password réussi).</param>
    public void ShowLogin(string? infoMessage = null)
    {
        Message = string.Empty;

        var login = new LoginViewModel(
            _auth,
            _tokenStore,
            _session,
            onSuccess: OnLoginSuccess,
            onForgotPassword: ShowForgotPassword,
            onRegister: ShowRegister,
            onAccountNotActive: ShowVerifyEmail)
        {
            OuvrirLeSupport = MontrerLeSupport,
        };

        if (!string.IsNullOrEmpty(infoMessage))
        {
            login.InfoMessage = infoMessage;
        }

        ContentVm = login;
    }

    /// <summary>Navigate vers l'écran d'inscription.</summary>
    public void ShowRegister()
    {
        Message = string.Empty;
        ContentVm = new RegisterViewModel(
            _auth,
            onBackToLogin: () => ShowLogin(),
            onRegistered: (email, alreadyActive) =>
            {
                // Compte existant déjà actif : on bypasse l'écran d'attente d'email et on retourne au
                // login directement.
                if (alreadyActive)
                {
                    ShowLogin(Localizer.TranslateFormat("register.success.already_active", email));
                    return;
                }
                ShowVerifyEmail(email);
            })
        {
            OuvrirLeSupport = MontrerLeSupport,
        };
    }

    /// <summary>Navigate vers l'écran de vérification email, avec l'email à afficher.</summary>
    public void ShowVerifyEmail(string email)
    {
        Message = string.Empty;
        ContentVm = new VerifyEmailViewModel(
            _auth,
            email,
            onBackToLogin: () => ShowLogin(),
            onVerified: verifiedEmail => ShowLogin(Localizer.TranslateFormat("verify.success", verifiedEmail)))
        {
            OuvrirLeSupport = MontrerLeSupport,
        };
    }

    /// <summary>Passe à l'écran du formulaire de support depuis un écran de connexion.</summary>
    public void MontrerLeSupport()
    {
        Message = string.Empty;

        _retourDuSupport = ContentVm;
        if (_ficheFermeePendantLEnvoi is { } fichePourSuivre)
        {
            // On avait fermé ce formulaire sur son envoi : on le rouvre, au lieu d'en repartir un second.
            _ficheFermeePendantLEnvoi = null;
            ContentVm = new EcranDuSupportViewModel(fichePourSuivre);

            return;
        }

        string? versionInstallee = _installation.IsGameInstalled ? _installation.LocalVersion : null;
        var fiche = new FicheDuSupportViewModel(
            _auth,
            _brouillonDuSupport,
            null,
            versionInstallee,
            porte: PorteDuSupport.Connexion,
            fermer: RevenirDuSupport);
        ContentVm = new EcranDuSupportViewModel(fiche);

        fiche.SonderAsync();
    }

    /// <summary>Referme le formulaire et remonte là d'où l'on y venait - sans refaire de boot.</summary>
    private void RevenirDuSupport()
    {
        if (ContentVm is not EcranDuSupportViewModel ecran)
        {
            return;
        }

        // Un envoi en vol : le formulaire est gardé, pour qu'on le retrouve au retour.
        if (ecran.Fiche.EnvoiEnCours)
        {
            _ficheFermeePendantLEnvoi = ecran.Fiche;
        }

        Message = string.Empty;
        ViewModelBase? retour = _retourDuSupport;

        if (retour is null or EcranDuSupportViewModel)
        {
            // Rien à quoi revenir : on rend la main à la connexion.
            ShowLogin();
        }
        else
        {
            ContentVm = retour;
        }
    }

    /// <summary>Navigate vers le tableau de bord (session restaurée ou login réussi).</summary>
    public void ShowDashboard()
    {
        Message = string.Empty;
        var dashboard = new DashboardViewModel(_session, _tokenStore, _installation, _auth, _news, ApresLaDeconnexion, ShowAccountSettings, _rafraichissement, suiviDuJeu: _suiviDuJeu)
        {
            Accord = _accord,
            OuvrirLAccord = OuvrirLEcranDeLAccordAsync,
            Brouillon = _brouillonDuSupport,
            TextesAcceptes = _textes.IsEmpty,
            DemanderUnDossier = depart => SelecteurDeDossier?.Invoke(depart) ?? Task.FromResult<string?>(null),
            QuandLeJeuPart = Musique.MuteByGame,
            QuandLeLancementCommence = AuDebutDuLancement,
            QuandLeLancementFinit = ALaFinDuLancement,
            Panneaux = _panneaux,
        };
        ContentVm = dashboard;

        dashboard.LireLesNouvellesAsync(_nouvelles);
        dashboard.LireLeCompteAsync();
        if (_accord.Etat == EtatDeLAccord.AAccepter)
        {
            dashboard.AuChangementDeLAccord(null);
        }

        if (!_rapportsEnvoyes)
        {
            _rapportsEnvoyes = true;
            _ = _crashReporter.UploadPendingAsync();
        }
    }

    /// <summary>L'état de la scène derrière l'interface.</summary>
    public EtatDeLaScene Scene
    {
        get => _scene;
        private set => SetProperty(ref _scene, value);
    }

    /// <summary>Le lancement commence : la musique s'apaise, la scène plonge.</summary>
    private void AuDebutDuLancement()
    {
        Musique.SetUnderwater(true);
        Scene = EtatDeLaScene.Plongee;
    }

    /// <summary>
    /// Retour d'un lancement : la musique reprend, et la scène passe dans le jeu s'il est parti et tourne,
    /// sinon elle redevient présente.
    /// </summary>
    private void ALaFinDuLancement(bool parti)
    {
        Musique.SetUnderwater(false);
        Scene = parti && _suiviDuJeu.IsRunning ? EtatDeLaScene.DansLeJeu : EtatDeLaScene.Presente;
    }

    /// <summary>Le jeu s'est arrêté : la musique n'est plus coupée par lui, et la scène quitte le jeu.</summary>
    private void AuChangementDuJeu(object? sender, EventArgs e)
    {
        if (_suiviDuJeu.IsRunning)
        {
            return;
        }

        Musique.ClearGameMute();
        if (Scene == EtatDeLaScene.DansLeJeu)
        {
            Scene = EtatDeLaScene.Presente;
        }
    }

    /// <summary>Navigate vers l'écran de mot de passe oublié.</summary>
    public void ShowForgotPassword()
    {
        Message = string.Empty;
        ContentVm = new ForgotPasswordViewModel(
            _auth,
            onBackToLogin: () => ShowLogin(),
            onSuccess: message => ShowLogin(message))
        {
            OuvrirLeSupport = MontrerLeSupport,
        };
    }

    private void ApresLaDeconnexion()
    {
        _accord.Reinitialiser();
        _brouillonDuSupport.Reset();
        _ficheFermeePendantLEnvoi = null;
        ShowLogin();
    }

    /// <summary>Navigate vers les paramètres du compte.</summary>
    public void ShowAccountSettings()
    {
        Message = string.Empty;
        ContentVm = new AccountSettingsViewModel(_auth, _session, _rafraichissement, ShowDashboard, ShowTotpEnroll, onAccountDeleted: ApresPerteDeJeton)
        {
            CheminDuJeu = _installation.InstallDirectory,
            Pointeur = Pointeur,
            OuvrirLeSupport = OuvrirLeSupportDuTableauDeBord,
            OuvrirLeDossier = () => DashboardViewModel.OuvrirLeDossierDuJeuHorsDuTableauAsync(_installation, FolderOpener.OpenAsync),
        };
    }

    /// <summary>Le support depuis les paramètres : on repasse par le tableau de bord, qui ouvre le formulaire.</summary>
    private void OuvrirLeSupportDuTableauDeBord()
    {
        ShowDashboard();
        if (ContentVm is DashboardViewModel tableau)
        {
            tableau.ContacterLeSupportAsync();
        }
    }

    /// <summary>Navigate vers l'inscription/désinscription TOTP.</summary>
    public void ShowTotpEnroll()
    {
        Message = string.Empty;
        ContentVm = new TotpEnrollViewModel(_auth, _session, _rafraichissement, ApresLActivationDeLa2FA, ShowAccountSettings);
    }

    /// <summary>Les jetons ne tiennent plus : on les efface, la session se vide et l'on revient à la connexion.</summary>
    private void ApresPerteDeJeton()
    {
        _tokenStore.DeleteAllTokens();
        _session.Clear();
        _accord.Reinitialiser();
        _brouillonDuSupport.Reset();
        _ficheFermeePendantLEnvoi = null;
        ShowLogin(Localizer.Translate("auth.logged_out"));
    }

    private void ApresLActivationDeLa2FA()
    {
        // La 2FA activée : le jeton gardé s'efface et l'on se reconnecte avec elle.
        _tokenStore.DeleteToken();
        _session.Clear();
        _accord.Reinitialiser();
        ShowLogin(Localizer.Translate("totp.enroll.success"));
    }

    /// <summary>
    /// Appelé à la connexion réussie, avec l'entrée à faire : la vue peut la différer, le temps d'une
    /// transition. Absent, on entre tout de suite.
    /// </summary>
    public Action<Action>? QuandLaConnexionReussit { get; set; }

    /// <summary>Connexion réussie : la lecture de l'accord part tout de suite, l'entrée suit.</summary>
    private void OnLoginSuccess()
    {
        Task<AgreementReadResult> lecture = LireLAccordAsync();

        if (QuandLaConnexionReussit is { } quandLaConnexionReussit)
        {
            quandLaConnexionReussit(() => PoserApresLaConnexion(lecture));
            return;
        }

        PoserApresLaConnexion(lecture);
    }

    private Task<AgreementReadResult> LireLAccordAsync()
        => _accord.LireAsync(Localizer.Langue);

    /// <summary>
    /// L'entrée après la connexion : l'accord s'il est déjà lu et à accepter ; sinon le tableau de bord,
    /// qui montrera l'accord une fois la lecture finie si elle est encore en cours.
    /// </summary>
    private void PoserApresLaConnexion(Task<AgreementReadResult> lecture)
    {
        if (lecture.IsCompletedSuccessfully && _accord.Etat == EtatDeLAccord.AAccepter)
        {
            MontrerLAccord();
            return;
        }

        ShowDashboard();
        if (!lecture.IsCompleted)
        {
            _ = MontrerLAccordALaFinDeLaLectureAsync(lecture);
        }
    }

    private async Task MontrerLAccordALaFinDeLaLectureAsync(Task<AgreementReadResult> lecture)
    {
        AgreementReadResult etat = await lecture.ConfigureAwait(true);

        // L'écran a changé pendant la lecture : on n'y touche pas.
        if (ContentVm is not DashboardViewModel tableau)
        {
            return;
        }

        if (_accord.Etat == EtatDeLAccord.AAccepter)
        {
            MontrerLAccord();
            return;
        }

        tableau.AuChangementDeLAccord(etat);
    }

    /// <summary>
    /// L'accord de test : s'il est à accepter et que son texte est là, son écran s'affiche ; sinon, le
    /// tableau de bord.
    /// </summary>
    private void MontrerLAccord(string? message = null)
    {
        if (_accord.Etat != EtatDeLAccord.AAccepter || _accord.Texte is not { } texte)
        {
            // Rien à soumettre.
            ShowDashboard();
            return;
        }

        Message = string.Empty;

        ContentVm = new AccordDeTestViewModel(
            _accord,
            texte,
            apresLAcceptation: ShowDashboard,
            plusTard: ShowDashboard,
            relire: RelireLAccordAsync,
            sessionExpiree: ApresUneSessionExpiree,
            message: message);
    }

    /// <summary>
    /// « Prendre connaissance » : l'accord déjà connu comme à accepter s'ouvre tout de suite ; sinon on le
    /// relit d'abord.
    /// </summary>
    private Task OuvrirLEcranDeLAccordAsync()
    {
        if (_accord.Etat == EtatDeLAccord.AAccepter && _accord.Texte is not null)
        {
            MontrerLAccord();
            return Task.CompletedTask;
        }

        return RelireLAccordAsync();
    }

    private async Task RelireLAccordAsync(string? message = null)
    {
        AgreementReadResult etat = await LireLAccordAsync().ConfigureAwait(true);

        // L'écran a changé pendant la lecture : on n'y touche pas.
        if (ContentVm is not (DashboardViewModel or AccordDeTestViewModel))
        {
            return;
        }

        if (etat.Etat == EtatDeLAccord.AAccepter)
        {
            MontrerLAccord(message);
        }
        else
        {
            if (ContentVm is not DashboardViewModel tableau)
            {
                ShowDashboard();
                tableau = (DashboardViewModel)ContentVm;
            }

            tableau.AuChangementDeLAccord(etat);
        }
    }

    /// <summary>La session a expiré pendant l'accord : retour à la connexion.</summary>
    private void ApresUneSessionExpiree()
    {
        _accord.Reinitialiser();
        ShowLogin(Localizer.Translate("compte.session_expiree"));
    }
}
