/*
 * Drives the launcher's dashboard screen. It derives one game state from the install, download,
 * session, agreement and folder facts, and exposes that state as bindable properties and relay
 * commands. The public constructor starts an update check, a news fetch and a five-minute watcher.
 * The internal constructor builds a frozen preview with no session or network, and most members
 * return early when _apercu is set. Nearly every display property is rebuilt from Etat and Donnees
 * on each read, so any change to their inputs must be followed by NotifyDerived or one of its
 * narrower helpers. Dispose stops the watcher and unhooks the game monitor.
 */
using System.Net;
using System.Net.Http;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RennoNo.Converters;
using RennoNo.Effets;
using RennoNo.Services;
using Melvato.Shared.Juridique.Support;
using Melvato.Shared.Nouvelles;
using Auth;
using Launcher;
using Launcher.Core;
using Localization;
using Resources;

namespace RennoNo.ViewModels;

/// <summary>
/// The single screen of the launcher: the account and the game laid over one scene.
/// The server's answer is the truth, a network failure never changes the game's state,
/// and every text goes through the translation resource.
/// </summary>
public partial class DashboardViewModel : ViewModelBase, IDisposable, IActionDeLEmbleme
{
    /// <summary>
    /// Delay between two background checks in SurveillerLesNouvellesVersionsAsync. It is counted on
    /// _horloge, so a test clock can advance it without real waiting.
    /// </summary>
    public static readonly TimeSpan IntervalleDeVerification = TimeSpan.FromMinutes(5d);

    // Le geste « dossier par défaut » : une valeur qu'aucun chemin réel ne peut prendre.
    private static readonly string GesteDuDefaut = new string('\0', 1);

    /// <summary>
    /// Raised when a ticket request failed with TicketRequiredException and the agreement could not
    /// be confirmed afterwards. While true, AccordAAccepter is true and AccordPretAsync refuses to
    /// launch. It is cleared by an Accepte reading in AuChangementDeLAccord, or by
    /// AccordExigeAuTicketAsync when its read returns anything but Inconnu.
    /// </summary>
    private bool _accordExigeAuTicket;
    /// <summary>
    /// Created lazily through Debit. Only the non-preview branch of Donnees reads it, so a preview
    /// never allocates one.
    /// </summary>
    private ThroughputEstimator? _debit;

    /// <summary>
    /// Backing field for the declared-adult checkbox. The attributes re-announce DonsOuverts and
    /// both donation hints, and they re-evaluate CanExecute on both donation commands whenever the
    /// box changes, so the buttons enable and disable with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DonsOuverts), nameof(AideDuDonPayPal), nameof(AideDuDonBuyMeACoffee))]
    [NotifyCanExecuteChangedFor(nameof(DonnerParPayPalCommand), nameof(DonnerParBuyMeACoffeeCommand))]
    private bool _caseMajeurCochee;

    private readonly UserSession _session;
    private readonly LastEmailStore _tokenStore;
    private readonly GameInstaller _installation;
    private readonly AuthService? _auth;
    private readonly CatalogClient _news;
    private readonly Action _onLogout;
    private readonly Action _onOpenSettings;
    private readonly GameMonitor _suiviDuJeu;
    private readonly RefreshService _rafraichissement;
    /// <summary>
    /// Non-null only after the preview constructor. Most members test it first and return canned
    /// values, so the null session, installer and network services are never touched.
    /// </summary>
    private readonly EtatJeu? _apercu;
    /// <summary>
    /// Cancelled by CancelDownload and at the start of logout, and disposed and cleared in Dispose.
    /// Every use tolerates null.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// True only after an error status is posted while DownloadProgress is above zero (see
    /// SetStatus). It forces Etat to Erreur and pauses the background watcher. Any later non-error
    /// status, or an error at zero progress, clears it.
    /// </summary>
    private bool _aEchoue;
    /// <summary>
    /// Time of the last successful manifest fetch. MinutesDepuisVerification counts from it and
    /// stays 0 until a fetch succeeds.
    /// </summary>
    private DateTimeOffset? _derniereVerification;
    private readonly TimeProvider _horloge;
    private bool _libere;
    /// <summary>
    /// Set by MarquerAccesRefuse after a 403 answer or a forbidden ticket request, and cleared by a
    /// successful manifest fetch. While it is set, Etat reports AccesRequis and Play stops
    /// immediately.
    /// </summary>
    private bool _accesRefuse;

    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private int _downloadProgress;
    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private bool _activationEnCours;

    /// <summary>
    /// Last manifest received. It supplies the release notes, the download size, the mandatory flag
    /// and the disk-space estimate in RegarderLeDossier.
    /// </summary>
    private ReleaseInfo? _latestManifest;
    private bool _menuOuvert;
    private readonly DonneesAffichage? _apercuDonnees;
    /// <summary>
    /// Holds the gesture whose refusal was JeuPerdu: either the chosen path, or GesteDuDefaut for a
    /// reset. Repeating the same gesture passes confirme as true. Any other outcome, or
    /// ReessayerLeDossierAsync, clears it.
    /// </summary>
    private string? _abandonAConfirmer;
    private bool _confirmationDeDeconnexion;
    private bool _deconnexionEnCours;
    private FicheDuSupportViewModel? _ficheDuSupport;
    /// <summary>
    /// A support sheet closed while its send was still running. ContacterLeSupportAsync reopens
    /// this sheet instead of building a new one, so the pending reply is kept.
    /// </summary>
    private FicheDuSupportViewModel? _ficheFermeePendantLEnvoi;

    /// <summary>
    /// Optional services default to real ones built from the required ones. The three tasks started
    /// at the end are not awaited. _surveillance is a field initializer, so it already exists when
    /// its token is read here. InstalledVersion is set before the checks start, so the first Etat
    /// read uses the local version.
    /// </summary>
    public DashboardViewModel(
        UserSession session,
        LastEmailStore tokenStore,
        GameInstaller installation,
        AuthService auth,
        CatalogClient news,
        Action onLogout,
        Action onOpenSettings,
        RefreshService? rafraichissement = null,
        TimeProvider? horloge = null,
        GameMonitor? suiviDuJeu = null)
    {
        // The clock is assigned first because the default GameMonitor below receives it.
        _horloge = horloge ?? TimeProvider.System;
        _rafraichissement = rafraichissement ?? new RefreshService(auth, tokenStore, session, null);
        _suiviDuJeu = suiviDuJeu ?? new GameMonitor(null, _horloge, null);
        // This subscription is removed in Dispose. AuChangementDuJeu also ignores events once
        // _libere is set.
        _suiviDuJeu.Change += AuChangementDuJeu;
        _news = news;
        _session = session;
        _tokenStore = tokenStore;
        _installation = installation;
        _auth = auth;
        _onLogout = onLogout;
        _onOpenSettings = onOpenSettings;
        InstalledVersion = _installation.LocalVersion;
        _ = CheckForUpdatesAsync();
        _ = ChargerActualitesAsync();
        _ = SurveillerLesNouvellesVersionsAsync(_surveillance.Token);
    }

    /// <summary>
    /// Preview constructor. Every service is left null or inert, and all state comes from etat and
    /// donnees. _derniereVerification is moved back so that MinutesDepuisVerification reproduces
    /// the preview's value: for 12, it is set 12 minutes before now.
    /// </summary>
    internal DashboardViewModel(
        EtatJeu etat,
        DonneesAffichage donnees,
        string email)
    {
        // In the design there is no session and no network: nothing is invented here.
        _session = null!;
        _tokenStore = null!;
        _installation = null!;
        _auth = null;
        _news = null!;
        _rafraichissement = null!;
        _onLogout = () => { };
        _onOpenSettings = () => { };
        _horloge = TimeProvider.System;
        _suiviDuJeu = new GameMonitor(null, null, null);
        _apercu = etat;
        _apercuDonnees = donnees;
        _apercuTaille = donnees.Taille;
        _apercuEmail = email;
        _derniereVerification = _horloge.GetUtcNow().AddMinutes(-donnees.MinutesDepuisVerification);

        InstalledVersion = donnees.VersionInstallee;
        LatestVersion = donnees.VersionDistante;
        // Any preview state other than not installed, up to date or access required shows an
        // update as available. For example, MajOptionnelle or Telechargement both set it to true.
        UpdateAvailable = etat is not (EtatJeu.NonInstalle or EtatJeu.AJour or EtatJeu.AccesRequis);
        DownloadProgress = donnees.Pourcentage;
        _tailleRecue = donnees.Recu;
        _tailleTotale = donnees.Total;
    }

    /// <summary>
    /// Starts empty. LireLeCompteAsync only ever replaces its faction.
    /// </summary>
    public Account Compte { get; private set; } = Account.Empty();

    /// <summary>
    /// Opens external pages and can be replaced by the host. The same delegate is handed to the
    /// support sheet, so both open links the same way.
    /// </summary>
    public Func<Uri, Task<bool>> OuvrirLaPage { get; init; } = ExternalLinkLauncher.OpenLinkAsync;

    private readonly string _apercuEmail = string.Empty;
    /// <summary>
    /// Preview download size. Retraduire passes it through Localizer.Resolve again when the
    /// language changes; the preview email is not re-resolved.
    /// </summary>
    private string _apercuTaille = string.Empty;

    /// <summary>The accord the screen shows by name; <c>null</c> in the design previews.</summary>
    public AcceptationService? Accord { get; init; }

    /// <summary>
    /// Ouvre le texte de l'accord.
    /// </summary>
    public Func<Task>? OuvrirLAccord { get; init; }

    /// <summary><c>true</c> dès qu'il reste un pas à faire avant de pouvoir jouer.</summary>
    public bool AccordAAccepter => _accordExigeAuTicket || Accord?.Etat == EtatDeLAccord.AAccepter;

    /// <summary>
    /// <c>true</c> tant que l'accord est en attente et que le bouton JOUER doit le dire.
    /// </summary>
    private bool AccordALaPlaceDeJouer =>
        AccordAAccepter && Etat is EtatJeu.AJour or EtatJeu.MajOptionnelle;

    /// <summary>
    /// <c>true</c> tant que la carte de l'accord doit apparaître.
    /// </summary>
    public bool CarteDeLAccordVisible
        =>
        // Pas pendant que la carte porte la progression ni pendant que le jeu tourne.
        AccordAAccepter && Etat is not (EtatJeu.Telechargement or EtatJeu.Extraction or EtatJeu.EnJeu);

    /// <summary>
    /// Opens the agreement text through the injected delegate. When no delegate was supplied, it
    /// only posts the agreement warning.
    /// </summary>
    [RelayCommand]
    public async Task LireLAccordAsync()
    {
        if (OuvrirLAccord is { } ouvrir)
        {
            await ouvrir().ConfigureAwait(true);
            return;
        }

        SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
    }

    /// <summary>
    /// Called when the agreement state changes elsewhere. An Accepte reading drops the ticket-side
    /// requirement, and then every derived property is re-announced. If an agreement step is still
    /// pending, the warning is posted. Otherwise, an Inconnu reading that carries a failure posts
    /// its classified message.
    /// </summary>
    public void AuChangementDeLAccord(AgreementReadResult? lecture = null)
    {
        if (lecture is { Etat: EtatDeLAccord.Accepte })
        {
            // Le joueur a souscrit : il n'y a plus rien à attester pour jouer.
            _accordExigeAuTicket = false;
        }

        NotifyDerived();

        if (AccordAAccepter)
        {
            SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
        }
        else if (lecture is { Etat: EtatDeLAccord.Inconnu } ponctuel
            && ponctuel.Echec is { } cause)
        {
            // Sans le diagnostic, la carte ne disait rien — et JOUER ne faisait rien non plus.
            SetStatus(Localizer.TranslateFormat(StringTable.AgreementUnreachableFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(cause, StringTable.CachedString3771()) }),
                StatusKind.Warning);
        }
    }

    /// <summary>
    /// Decides whether Play may go on. The ticket-side flag blocks first. With no Accord there is
    /// nothing to check. An unknown state triggers a fresh read: AAccepter warns and opens the
    /// text, Accepte passes, and anything else fails with an error. A cached AAccepter warns
    /// without reading again, and any other cached state passes.
    /// </summary>
    private async Task<bool> AccordPretAsync()
    {
        if (_accordExigeAuTicket)
        {
            SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
            return false;
        }

        // Sans Accord, le lancement n'est pas conditionné par l'accord.
        if (Accord is not { } accord)
        {
            return true;
        }

        if (accord.Etat == EtatDeLAccord.Inconnu)
        {
            var lecture = await accord.ReadAsync(Localizer.Langue, default).ConfigureAwait(true);
            // Re-announces before branching, so the card reflects the fresh read even when this
            // method returns false.
            NotifyDerived();

            if (lecture.Etat == EtatDeLAccord.AAccepter)
            {
                SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
                if (OuvrirLAccord is { } ouvrir)
                {
                    await ouvrir().ConfigureAwait(true);
                }
                return false;
            }

            if (lecture.Etat == EtatDeLAccord.Accepte)
            {
                return true;
            }

            // Sans le serveur, on ne peut pas affirmer que le joueur a lu ce qu'il signe.
            var cause = lecture.Echec;
            // With no failure object, a generic translated text becomes the detail of the error
            // status.
            var detail = cause is not null
                ? ErrorClassifier.LogAndGetDisplayMessage(cause, StringTable.GetString4200())
                : Localizer.Translate(StringTable.CachedText1179());
            SetStatus(Localizer.TranslateFormat(StringTable.AgreementCheckFailedFormat(), new object[] { detail }), StatusKind.Error);
            return false;
        }

        if (accord.Etat == EtatDeLAccord.AAccepter)
        {
            SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs after the server refused a ticket with TicketRequiredException. Without an Accord, the
    /// flag is simply raised. Otherwise a fresh read decides, and the flag survives only while the
    /// state is Inconnu. If the read says Accepte, the refusal is reported as a ticket failure
    /// rather than an agreement warning. Otherwise the warning is posted and, for AAccepter, the
    /// text is opened.
    /// </summary>
    private async Task AccordExigeAuTicketAsync()
    {
        if (Accord is not { } accord)
        {
            _accordExigeAuTicket = true;
            NotifyDerived();
            SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
            return;
        }

        var lecture = await accord.ReadAsync(Localizer.Langue, default).ConfigureAwait(true);
        _accordExigeAuTicket = lecture.Etat == EtatDeLAccord.Inconnu;
        NotifyDerived();

        if (lecture.Etat == EtatDeLAccord.Accepte)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.TicketFailedFormat(),
                new object[] { Localizer.Translate(StringTable.CachedText1178()) }), StatusKind.Error);
            return;
        }

        SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
        if (lecture.Etat == EtatDeLAccord.AAccepter && OuvrirLAccord is { } ouvrir)
        {
            await ouvrir().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Built on the screen's clock the first time it is read.
    /// </summary>
    private ThroughputEstimator Debit => _debit ??= new ThroughputEstimator(_horloge);

    /// <summary>
    /// True while the progress bar shows and is not in its error form.
    /// </summary>
    public bool ProgressionEnCours => ProgressionVisible && !ProgressionEnErreur;

    // Les fragments du texte vivant de la progression.
    public string TexteDuPourcentage => Affichage.TexteDuPourcentage;
    public string TexteDesPoids => Affichage.TexteDesPoids;
    public bool PoidsVisible => Affichage.PoidsVisible;
    public string TexteDuDebit => Affichage.TexteDuDebit;
    public bool DebitVisible => Affichage.DebitVisible;
    public string TexteDuReste => Affichage.TexteDuReste;
    public bool ResteVisible => Affichage.ResteVisible;

    // L'infobulle reprend les morceaux, dans le même ordre.
    public string InfobulleDeLaProgression
    {
        get
        {
            // Starts with the main progress text, then adds the remaining time and then the
            // throughput when each is visible and non-empty, one per line. When both are present,
            // the tooltip has three lines.
            var morceaux = new List<string> { TexteProgression };
            if (ResteVisible && !string.IsNullOrEmpty(TexteDuReste))
            {
                morceaux.Add(TexteDuReste);
            }
            if (DebitVisible && !string.IsNullOrEmpty(TexteDuDebit))
            {
                morceaux.Add(TexteDuDebit);
            }

            return string.Join('\n', morceaux);
        }
    }

    #region Le site (navigateur) et Discord

    /// <summary>
    /// Builds the page address for the current language and opens it only if SitePages accepts it
    /// as a site page. A rejected address and a failed open both end in the same neutral notice,
    /// which Informer may drop.
    /// </summary>
    [RelayCommand]
    public async Task OuvrirUnePageDuSiteAsync(PageDuSite page)
    {
        var adresse = SitePages.PageUri(page, Localizer.Langue);
        var ouvert = SitePages.IsSitePage(adresse);
        if (ouvert)
        {
            ouvert = await OuvrirLaPage(adresse).ConfigureAwait(true);
        }

        if (!ouvert)
        {
            Informer(Localizer.Translate(StringTable.StringAt584()));
        }
    }

    /// <summary>
    /// Re-announces the progress fragment properties by name. The names come from the string table,
    /// so renaming a property here means updating its entry there.
    /// </summary>
    private void NotifierLaProgression()
    {
        OnPropertyChanged(StringTable.CachedString3772());
        OnPropertyChanged(StringTable.CachedString146());
        OnPropertyChanged(StringTable.CachedString3773());
        OnPropertyChanged(StringTable.CachedString3774());
        OnPropertyChanged(StringTable.CachedString3775());
        OnPropertyChanged(StringTable.CachedString3776());
        OnPropertyChanged(StringTable.CachedString3777());
        OnPropertyChanged(StringTable.CachedString3778());
        OnPropertyChanged(StringTable.CachedString3779());
    }

    #endregion

    #region Compte & Faction

    /// <summary>
    /// Refreshes only the faction. It is skipped in preview, without an access token, when the
    /// server returns none, or when the value is unchanged. A new faction replaces Compte through a
    /// with-copy, and then four dependent names are re-announced.
    /// </summary>
    public async Task LireLeCompteAsync()
    {
        if (_apercu is not null)
        {
            return;
        }

        var jeton = await _rafraichissement.GetAccessTokenAsync(default).ConfigureAwait(true);
        if (string.IsNullOrEmpty(jeton))
        {
            return;
        }

        var faction = await _auth!.GetFactionAsync(jeton, default).ConfigureAwait(true);
        if (faction is null || faction.Value == Compte.Faction)
        {
            return;
        }

        Compte = Compte with { Faction = faction.Value };
        OnPropertyChanged(StringTable.GetString1556());
        OnPropertyChanged(StringTable.GetString4204());
        OnPropertyChanged(StringTable.GetString4205());
        OnPropertyChanged(StringTable.GetString4206());
    }

    public bool DiscordLie => Compte.DiscordLie;

    [RelayCommand]
    public async Task RejoindreLeDiscordAsync()
    {
        // The join address comes from the string table. It must parse as absolute and pass
        // LauncherConstants.IsTrustedUri before an open is tried, and any failure ends in the same
        // neutral notice.
        var ouvert = Uri.TryCreate(StringTable.GetString4212(), UriKind.Absolute, out var page)
            && LauncherConstants.IsTrustedUri(page);

        if (ouvert)
        {
            ouvert = await OuvrirLaPage(page!).ConfigureAwait(true);
        }

        if (!ouvert)
        {
            Informer(Localizer.Translate(StringTable.StringAt588()));
        }
    }

    public FactionDuCompte Faction => Compte.Faction;

    /// <summary>
    /// Second element of the faction's presentation tuple, or empty when Presentation returns null.
    /// </summary>
    public string NomDeLaFaction
        => EmblemeDeLaFaction.Presentation(Faction)?.Item2 ?? string.Empty;

    // Les liens de don n'atteignent jamais un lecteur qui n'a pas déclaré être majeur ;
    // introuvables, le bloc reste effacé — jamais de lien mort.

    /// <summary>Le bloc est visible dès qu'un lien de don est renseigné.</summary>
    public bool SoutienVisible
        => UrlGuard.IsAdult(Compte.Majorite)
        && UrlGuard.IsEitherValid(StringTable.CachedString3780(), StringTable.CachedString3781());

    /// <summary>Les liens ne s'ouvrent que majeur déclaré.</summary>
    public bool DonsOuverts =>
        SoutienVisible && UrlGuard.IsAdultWithConsent(Compte.Majorite, CaseMajeurCochee);

    /// <summary>
    /// Both hints switch their text on DonsOuverts. The checkbox attributes re-announce them when
    /// the box changes.
    /// </summary>
    public string AideDuDonPayPal => Localizer.Translate(
        DonsOuverts ? StringTable.StringAt499() : StringTable.GetString2089());

    public string AideDuDonBuyMeACoffee => Localizer.Translate(
        DonsOuverts ? StringTable.StringAt501() : StringTable.GetString2089());

    /// <summary>
    /// Each donation button shows only when its own link passes UrlGuard.IsValidUrl, whatever the
    /// player's age.
    /// </summary>
    public bool DonPayPalVisible => UrlGuard.IsValidUrl(StringTable.CachedString3781());

    public bool DonBuyMeACoffeeVisible => UrlGuard.IsValidUrl(StringTable.CachedString3780());

    public bool DroitDesDonsEnFrancais =>
        RightKey.Dons.EnFrancaisFauteDeRelecture;

    /// <summary>
    /// La colonne de gauche disparaît avec ce qu'elle contient.
    /// </summary>
    public bool ColonneDeGaucheVisible =>
        (NouvellesVisibles || SoutienVisible) && !FicheDuSupportOuverte;

    #endregion

    #region Dons

    /// <summary>
    /// CanExecute is bound to DonsOuverts, which the checkbox attributes re-evaluate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(DonsOuverts))]
    public Task DonnerParPayPalAsync() => OuvrirLeDonAsync(StringTable.CachedString3781());

    [RelayCommand(CanExecute = nameof(DonsOuverts))]
    public Task DonnerParBuyMeACoffeeAsync() => OuvrirLeDonAsync(StringTable.CachedString3780());

    /// <summary>
    /// DonsOuverts is checked again because the method can be called without going through the
    /// command's CanExecute. An invalid or unparsable link returns silently, and a failed open
    /// shows a notice.
    /// </summary>
    private async Task OuvrirLeDonAsync(string lien)
    {
        if (!DonsOuverts || !UrlGuard.IsValidUrl(lien) || !Uri.TryCreate(lien, UriKind.Absolute, out var page))
        {
            return;
        }

        if (!await OuvrirLaPage(page).ConfigureAwait(true))
        {
            Informer(Localizer.Translate(StringTable.GetString2091()));
        }
    }

    #endregion

    /// <summary>
    /// Pose un message neutre, sauf quand une erreur, un avertissement ou un travail en cours
    /// doit rester visible.
    /// </summary>
    private void Informer(string message)
    {
        // A neutral notice never replaces an error or access state, a running task or activation,
        // or a standing warning or error message. In those cases the notice is dropped, not
        // queued.
        if (Etat is EtatJeu.Erreur or EtatJeu.AccesRequis || IsWorking || ActivationEnCours
            || Ton is TonStatut.Avertissement or TonStatut.Erreur)
        {
            return;
        }

        Message = message;
        Ton = TonStatut.Neutre;
    }

    /// <summary>
    /// Cancelled and disposed in Dispose, which ends the update watcher loop.
    /// </summary>
    private readonly CancellationTokenSource _surveillance = new();
    private string _tailleRecue = string.Empty;
    private string _tailleTotale = string.Empty;

    /// <summary>
    /// Both versions start from the same placeholder entry until the installer or the manifest
    /// supplies real values.
    /// </summary>
    [ObservableProperty] private string _installedVersion = StringTable.CachedString3782();

    [ObservableProperty] private string _latestVersion = StringTable.CachedString3782();

    [ObservableProperty] private string _cleAlpha = string.Empty;

    /// <summary>
    /// Release note lines from the last manifest, split by NoteFilter. They are shown only when
    /// there are no news articles.
    /// </summary>
    private IReadOnlyList<string> _notes = Array.Empty<string>();
    /// <summary>
    /// Raw bilingual news. Nouvelles projects it into the current language on every read.
    /// </summary>
    private IReadOnlyList<NouvelleDuFichier> _nouvellesLues = Array.Empty<NouvelleDuFichier>();

    public IReadOnlyList<NewsArticle> News { get; private set; } = Array.Empty<NewsArticle>();

    /// <summary>
    /// Injected checks and actions. By default, the terms read as not accepted, so Play always
    /// stops until a host supplies a real check; the process starts through GameLauncher.Start; and
    /// the folder dialog returns null, so folder choice does nothing.
    /// </summary>
    public Func<bool> TextesAcceptes { get; init; } = () => false;

    public Func<string, string, bool> Lancer { get; init; } = GameLauncher.Start;

    public Func<string?, Task<string?>> DemanderUnDossier { get; init; } = _ => Task.FromResult<string?>(null);

    /// <summary>
    /// Phrase left by the last folder gesture or refusal. When it is empty, FaitsDuDossier falls
    /// back to the phrase for the folder's current state. Play and ReessayerLeDossierAsync clear
    /// it.
    /// </summary>
    private string _evenementDuDossier = string.Empty;
    /// <summary>
    /// Free-space text built by RegarderLeDossier. It stays empty when space cannot be measured or
    /// no manifest size is known.
    /// </summary>
    private string _placeDuDossier = string.Empty;

    /// <summary>Ouvre un dossier dans l'explorateur.</summary>
    public Func<string, Task<bool>> OuvrirUnDossier { get; init; } = FolderOpener.OpenFolder;

    public PanelStore Panneaux { get; init; } = PanelStore.CreateEmpty();

    public Func<string, Task<bool>> CopierLeTexte { get; init; } = ClipboardHelper.CopyTextAsync;

    public SupportDraft Brouillon { get; init; } = new SupportDraft();

    public bool HasNews => News.Count > 0;

    /// <summary>
    /// Fetches the catalogue once, at construction. An empty result leaves News untouched and
    /// raises no notification.
    /// </summary>
    private async Task ChargerActualitesAsync()
    {
        var actualites = await _news.FetchAsync(default).ConfigureAwait(true);
        if (actualites.Count == 0)
        {
            return;
        }

        News = actualites;
        OnPropertyChanged(StringTable.StringAt384());
        OnPropertyChanged(StringTable.StringAt386());
        OnPropertyChanged(StringTable.StringAt387());
        OnPropertyChanged(StringTable.CachedString3815());
        OnPropertyChanged(StringTable.GetString4202());
    }

    /// <summary>
    /// Replaces the bilingual news with the source's list and re-announces the properties derived
    /// from it. A null source throws before any request is made.
    /// </summary>
    public async Task LireLesNouvellesAsync(NewsClient source)
    {
        ArgumentNullException.ThrowIfNull(source, StringTable.GetString1782());
        _nouvellesLues = await source.GetNewsAsync(default).ConfigureAwait(true);
        OnPropertyChanged(StringTable.CachedString3818());
        OnPropertyChanged(StringTable.GetString4207());
        OnPropertyChanged(StringTable.CachedString3825());
    }

    /// <summary>
    /// Outside preview, a session without an email shows a translated placeholder.
    /// </summary>
    public string Email => _apercu is null
        ? _session.Email ?? Localizer.Translate(StringTable.GetString2160())
        : _apercuEmail;

    private bool JeuInstalle => _installation.IsGameInstalled;

    /// <summary>
    /// Mandatory only when an update is flagged and the last manifest says so. Without a manifest
    /// it is false.
    /// </summary>
    private bool MajObligatoireEnAttente => UpdateAvailable && (_latestManifest?.IsMandatory ?? false);

    /// <summary>
    /// Single state for the screen, decided by the first test that matches. A running download
    /// outranks a failure, which outranks an unusable folder, the running game, refused access, a
    /// missing install and the update states. For example, IsWorking with _aEchoue set still reads
    /// Telechargement.
    /// </summary>
    public EtatJeu Etat
    {
        get
        {
            if (_apercu is { } apercu)
            {
                return apercu;
            }
            if (IsWorking)
            {
                return EtatJeu.Telechargement;
            }
            if (_aEchoue)
            {
                return EtatJeu.Erreur;
            }
            if (DossierInutilisable)
            {
                return EtatJeu.DossierIntrouvable;
            }
            if (_suiviDuJeu.IsRunning)
            {
                return EtatJeu.EnJeu;
            }
            if (_accesRefuse)
            {
                return EtatJeu.AccesRequis;
            }
            if (!JeuInstalle)
            {
                return EtatJeu.NonInstalle;
            }
            if (MajObligatoireEnAttente)
            {
                return EtatJeu.MajObligatoire;
            }
            return UpdateAvailable ? EtatJeu.MajOptionnelle : EtatJeu.AJour;
        }
    }

    /// <summary>
    /// Roles are tested from highest to lowest and the first one held wins, so a session holding
    /// both admin and dev reports Admin. With no listed role the rank is Pilote, and the preview
    /// always shows AlphaTesteur.
    /// </summary>
    public RangJoueur Rang
    {
        get
        {
            if (_apercu is not null)
            {
                return RangJoueur.AlphaTesteur;
            }
            if (_session.HasRole(StringTable.CachedString3783()))
            {
                return RangJoueur.SuperAdmin;
            }
            if (_session.HasRole(StringTable.CachedString3784()))
            {
                return RangJoueur.Admin;
            }
            if (_session.HasRole(StringTable.CachedString3785()))
            {
                return RangJoueur.Dev;
            }
            return _session.HasRole(StringTable.CachedString3786())
                ? RangJoueur.AlphaTesteur
                : RangJoueur.Pilote;
        }
    }

    public bool RangEstPilote => Rang == RangJoueur.Pilote;

    public bool RangEstAlphaTesteur => Rang == RangJoueur.AlphaTesteur;

    public bool RangEstEleve => Rang is RangJoueur.Dev or RangJoueur.Admin or RangJoueur.SuperAdmin;

    public string LibelleRang => Rang switch
    {
        RangJoueur.SuperAdmin => Localizer.Translate(StringTable.StringEntry2538()),
        RangJoueur.Admin => Localizer.Translate(StringTable.StringEntry2540()),
        RangJoueur.Dev => Localizer.Translate(StringTable.StringEntry2542()),
        RangJoueur.AlphaTesteur => Localizer.Translate(StringTable.StringEntry2544()),
        _ => Localizer.Translate(StringTable.StringEntry2546()),
    };

    /// <summary>
    /// Formatted size of the next download from the manifest. It stays empty until a manifest
    /// arrives.
    /// </summary>
    private string TailleDuTelechargement
    {
        get
        {
            if (_apercu is not null)
            {
                return _apercuTaille;
            }
            return _latestManifest is not null
                ? ByteSizeText.Format(_latestManifest.SizeBytes)
                : string.Empty;
        }
    }

    /// <summary>
    /// Snapshot of every fact the display needs, rebuilt on each read. In preview, the install flag
    /// comes from the preview state, and throughput and remaining time come from the preview data,
    /// defaulting to 0 and -1.
    /// </summary>
    private DonneesAffichage Donnees
    {
        get
        {
            var (cheminDuJeu, place, dossierChoisi, phrase, illisible) = FaitsDuDossier();
            var jeuInstalle = _apercu is { } apercu
                ? apercu is not (EtatJeu.NonInstalle or EtatJeu.AccesRequis or EtatJeu.DossierIntrouvable)
                : JeuInstalle;
            var octetsParSeconde = _apercu is null
                ? Debit.OctetsParSeconde
                : _apercuDonnees?.OctetsParSeconde ?? 0d;
            var secondesRestantes = _apercu is null
                ? Debit.SecondesRestantes
                : _apercuDonnees?.SecondesRestantes ?? -1d;

            return new DonneesAffichage(
                InstalledVersion,
                LatestVersion,
                TailleDuTelechargement,
                DownloadProgress,
                _tailleRecue,
                _tailleTotale,
                MinutesDepuisVerification,
                jeuInstalle,
                cheminDuJeu,
                place,
                dossierChoisi,
                phrase,
                illisible,
                octetsParSeconde,
                secondesRestantes);
        }
    }

    /// <summary>
    /// Recomputed on every access. Each property below rebuilds Donnees and calls
    /// AffichageEtat.Pour, so the view sees new values only after a notification makes it read
    /// again.
    /// </summary>
    private AffichageEtat Affichage => AffichageEtat.Pour(Etat, Donnees);

    public string ValeurVersion => Affichage.ValeurVersion;
    public bool VersionEstTransition => Affichage.VersionEstTransition;
    public string SousTitreVersion => Affichage.SousTitreVersion;
    public bool AvertissementVisible => Affichage.AvertissementVisible;
    public string TexteAvertissement => Affichage.TexteAvertissement;
    public bool ProgressionVisible => Affichage.ProgressionVisible;
    public bool ProgressionEnErreur => Affichage.ProgressionEnErreur;
    public string TexteProgression => Affichage.TexteProgression;

    /// <summary>
    /// A pending agreement replaces the play label while the game is up to date or offers an
    /// optional update.
    /// </summary>
    public string LibelleAction => AccordALaPlaceDeJouer
        ? Localizer.Translate(StringTable.AcceptAgreementLabel())
        : Affichage.LibelleAction;

    public bool SaisieCleVisible => Affichage.SaisieCleVisible;

    /// <summary>
    /// The game card shows when any of its blocks has something to show.
    /// </summary>
    public bool CarteDuJeuVisible => SaisieCleVisible || AvertissementVisible || ProgressionEnErreur
        || ChoixDuDossierVisible || PhraseDuDossierVisible || CarteDeLAccordVisible;

    /// <summary>
    /// The preview shows sample news. Otherwise each bilingual item is projected into the current
    /// language on every read, so after a language change a re-announcement is enough to refresh
    /// it.
    /// </summary>
    public IReadOnlyList<NouvelleDuJeu> Nouvelles
    {
        get
        {
            if (_apercu is not null)
            {
                return NouvellesDuJeu.Exemples();
            }

            var langue = Localizer.Langue;
            var nouvelles = new NouvelleDuJeu[_nouvellesLues.Count];
            for (var i = 0; i < nouvelles.Length; i++)
            {
                nouvelles[i] = _nouvellesLues[i].ToGameNews(langue);
            }
            return nouvelles;
        }
    }

    public bool NouvellesVisibles => Nouvelles.Count > 0;

    /// <summary>
    /// Also disabled while a key is being activated, even when the display state would allow the
    /// action.
    /// </summary>
    public bool ActionActive => Affichage.ActionActive && !ActivationEnCours;

    public string LibelleDeLEmbleme => FicheDuSupportOuverte ? string.Empty : LibelleAction;

    /// <summary>
    /// Empty while the support sheet is open or a key is being activated. The agreement hint takes
    /// precedence over the display hint.
    /// </summary>
    public string AideDeLEmbleme
    {
        get
        {
            if (FicheDuSupportOuverte || ActivationEnCours)
            {
                return string.Empty;
            }
            return AccordALaPlaceDeJouer
                ? Localizer.Translate(StringTable.AcceptAgreementHint())
                : Affichage.AideDeLEmbleme;
        }
    }

    public bool ReinstallerEnJeuVisible => Affichage.ReinstallerEnJeuVisible;

    public string InfobulleDuReinstallerEnJeu => Affichage.InfobulleDuReinstallerEnJeu;

    /// <summary>
    /// The emblem switches to its progress form only while downloading.
    /// </summary>
    public GabaritDuMot GabaritDeLEmbleme => Etat == EtatJeu.Telechargement
        ? GabaritDuMot.Progression
        : GabaritDuMot.Commande;

    /// <summary>
    /// Converts the percentage to a clamped fraction: 45 gives 0.45 and 130 gives 1. Outside a
    /// download the value is -1.
    /// </summary>
    public double ProgressionDeLEmbleme => Etat == EtatJeu.Telechargement
        ? Math.Clamp(DownloadProgress / 100d, 0d, 1d)
        : -1d;

    public bool EmblemeEteint => Etat == EtatJeu.EnJeu;

    public bool EmblemeActif => ActionActive && !FicheDuSupportOuverte;

    public bool EmblemeParDefaut => Etat == EtatJeu.AccesRequis && !FicheDuSupportOuverte;

    /// <inheritdoc cref="IActionDeLEmbleme.CommandeDeLEmbleme"/>
    public ICommand CommandeDeLEmbleme => PrimaryActionCommand;

    public bool SecondaireVisible => Affichage.SecondaireVisible;
    public string LibelleSecondaire => Affichage.LibelleSecondaire;
    public bool SecondaireAnnule => Affichage.SecondaireAnnule;

    /// <summary>
    /// Secondary actions stay disabled during a download and while a logout is running.
    /// </summary>
    public bool ActionsSecondairesActives => Etat != EtatJeu.Telechargement && !_deconnexionEnCours;

    /// <summary>
    /// Whole minutes since the last check, truncated: 90 seconds gives 1 and 59 seconds gives 0.
    /// </summary>
    private int MinutesDepuisVerification => _derniereVerification is { } derniere
        ? (int)(_horloge.GetUtcNow() - derniere).TotalMinutes
        : 0;

    public IReadOnlyList<string> Notes => _notes;

    public string ReleaseNotes => string.Join('\n', _notes);

    /// <summary>
    /// Release notes show only when there are no news articles, so the two never appear together.
    /// </summary>
    public bool HasReleaseNotes => !HasNews && _notes.Count > 0;

    public bool AucunContenu => !HasNews && !HasReleaseNotes;

    /// <summary>
    /// Compte d'entrées affiché sous la tête du journal.
    /// </summary>
    public string NombreEntrees => CompteDuJournal(News.Count);

    /// <summary>
    /// One entry picks the singular text, while 0 or 2 and more pick the plural one; each is
    /// formatted with the count.
    /// </summary>
    public static string CompteDuJournal(int entrees)
        => Localizer.TranslateFormat(
            entrees == 1 ? StringTable.StringEntry2534() : StringTable.StringEntry2532(),
            new object[] { entrees });

    /// <summary>
    /// In its cancel form, the secondary action cancels the download. Otherwise it installs or
    /// updates.
    /// </summary>
    [RelayCommand]
    public async Task ActionSecondaireAsync()
    {
        if (SecondaireAnnule)
        {
            CancelDownload();
            return;
        }

        await InstallOrUpdateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Re-announces every derived property by name, including the progress and emblem groups. It
    /// runs after any change to the state's inputs, and a new derived property must be added here
    /// or the view keeps its old value.
    /// </summary>
    private void NotifyDerived()
    {
        OnPropertyChanged(StringTable.CachedString3787());
        OnPropertyChanged(StringTable.CachedString3788());
        OnPropertyChanged(StringTable.CachedString3789());
        OnPropertyChanged(StringTable.CachedString3790());
        OnPropertyChanged(StringTable.StringAt379());
        OnPropertyChanged(StringTable.CachedString3791());
        OnPropertyChanged(StringTable.CachedString3792());
        OnPropertyChanged(StringTable.StringAt380());
        OnPropertyChanged(StringTable.StringAt378());
        NotifierLaProgression();
        OnPropertyChanged(StringTable.CachedString3793());
        OnPropertyChanged(StringTable.CachedString3794());
        OnPropertyChanged(StringTable.CachedString3795());
        OnPropertyChanged(StringTable.CachedString3796());
        OnPropertyChanged(StringTable.StringAt381());
        OnPropertyChanged(StringTable.CachedString3797());
        OnPropertyChanged(StringTable.CachedString3798());
        OnPropertyChanged(StringTable.CachedString3799());
        OnPropertyChanged(StringTable.CachedString3800());
        OnPropertyChanged(StringTable.CachedString3801());
        OnPropertyChanged(StringTable.CachedString3802());
        OnPropertyChanged(StringTable.CachedString3803());
        OnPropertyChanged(StringTable.CachedString3804());
        OnPropertyChanged(StringTable.CachedString3805());
        OnPropertyChanged(StringTable.CachedString3806());
        OnPropertyChanged(StringTable.CachedString3807());
        OnPropertyChanged(StringTable.CachedString3808());
        OnPropertyChanged(StringTable.CachedString3809());
        OnPropertyChanged(StringTable.CachedString3810());
        OnPropertyChanged(StringTable.CachedString3811());
        OnPropertyChanged(StringTable.CachedString3812());
        OnPropertyChanged(StringTable.CachedString3813());
        OnPropertyChanged(StringTable.StringAt385());
        OnPropertyChanged(StringTable.CachedString3814());
        OnPropertyChanged(StringTable.StringAt387());
        OnPropertyChanged(StringTable.CachedString3815());
        OnPropertyChanged(StringTable.CachedString3816());
        OnPropertyChanged(StringTable.CachedString3817());
        NotifierLEmbleme();
    }

    private void NotifierLEmbleme()
    {
        OnPropertyChanged(StringTable.CachedString141());
        OnPropertyChanged(StringTable.CachedString142());
        OnPropertyChanged(StringTable.CachedString139());
        OnPropertyChanged(StringTable.CachedString145());
        OnPropertyChanged(StringTable.CachedString140());
        OnPropertyChanged(StringTable.CachedString143());
        OnPropertyChanged(StringTable.CachedString144());
    }

    /// <summary>
    /// Relit l'état du jeu quand son suivi le déclare changé.
    /// </summary>
    private void AuChangementDuJeu(object? sender, EventArgs e)
    {
        // The monitor can still raise the event after Dispose; such events are ignored.
        if (_libere)
        {
            return;
        }

        // When the game stops, an open logout confirmation is closed.
        if (!JeuOuvert)
        {
            ConfirmationDeDeconnexionOuverte = false;
        }

        NotifyDerived();
    }

    /// <summary>
    /// The size texts are stored already localized, so they are resolved again in the new language
    /// first. Then the base class and every derived property are re-announced, and any open support
    /// sheet is retranslated.
    /// </summary>
    public override void Retraduire()
    {
        _tailleRecue = Localizer.Resolve(_tailleRecue);
        _tailleTotale = Localizer.Resolve(_tailleTotale);
        _apercuTaille = Localizer.Resolve(_apercuTaille);
        base.Retraduire();
        NotifyDerived();
        OnPropertyChanged(StringTable.CachedString3818());
        FicheDuSupport?.Retraduire();
    }

    /// <summary>
    /// Maps the status kind to a tone and posts the message. _aEchoue is recomputed on every call
    /// and is true only for an error while DownloadProgress is above zero. So an error at 0 percent
    /// leaves the state alone, and any success or warning after a failed download clears the
    /// failure.
    /// </summary>
    private void SetStatus(string message, StatusKind kind = StatusKind.Info)
    {
        Message = message;
        Ton = kind switch
        {
            StatusKind.Success => TonStatut.Succes,
            StatusKind.Warning => TonStatut.Avertissement,
            StatusKind.Error => TonStatut.Erreur,
            _ => TonStatut.Neutre,
        };
        _aEchoue = kind == StatusKind.Error && DownloadProgress > 0;
        NotifyDerived();
    }

    /// <summary>
    /// Stores the manifest, splits its release notes into player lines and re-announces everything.
    /// </summary>
    private void SetLatestManifest(ReleaseInfo manifest)
    {
        _latestManifest = manifest;
        _notes = NoteFilter.SplitPlayerLines(manifest.ReleaseNotes);
        NotifyDerived();
    }

    public bool MenuOuvert
    {
        get => _menuOuvert;
        set => SetProperty(ref _menuOuvert, value, StringTable.CachedString3819());
    }

    [RelayCommand]
    public void BasculerLeMenu()
    {
        MenuOuvert = !MenuOuvert;
    }

    /// <summary>
    /// Closes one layer per call, in this order: the menu, then the support sheet, then the logout
    /// confirmation.
    /// </summary>
    [RelayCommand]
    public void FermerLeMenu()
    {
        if (MenuOuvert)
        {
            MenuOuvert = false;
            return;
        }

        if (FicheDuSupportOuverte)
        {
            FermerLeSupport();
            return;
        }

        if (ConfirmationDeDeconnexionOuverte)
        {
            AnnulerLaDeconnexion();
        }
    }

    [RelayCommand]
    public void OpenSettings()
    {
        // The menu is closed before handing over to the settings callback.
        MenuOuvert = false;
        _onOpenSettings();
    }

    /// <summary>
    /// Main button handler. It does nothing while busy, while the game runs, or when the folder is
    /// missing, and a pending agreement opens its text instead. After that, AccesRequis activates a
    /// key, a missing install or pending mandatory update installs, and everything else plays; an
    /// optional update does not block play.
    /// </summary>
    [RelayCommand]
    public async Task PrimaryAction()
    {
        if (IsWorking || Etat is EtatJeu.EnJeu or EtatJeu.DossierIntrouvable)
        {
            return;
        }

        if (AccordALaPlaceDeJouer)
        {
            await LireLAccordAsync().ConfigureAwait(true);
            return;
        }

        if (Etat == EtatJeu.AccesRequis)
        {
            await ActiverCleAsync().ConfigureAwait(true);
        }
        else if (!JeuInstalle || MajObligatoireEnAttente)
        {
            await InstallOrUpdateAsync().ConfigureAwait(true);
        }
        else
        {
            await Play().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Checks the server manifest and posts one status. The folder is measured first, so its state
    /// refreshes even without a session, and again after the manifest because the needed space
    /// depends on its size. A 403 marks access as refused. Other failures post only an
    /// informational status and do not change the game state.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        RegarderLeDossier();
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            return;
        }

        try
        {
            // Captured before the manifest is replaced. A different version than the previous
            // check gives the published status, while the very first check, where this is null,
            // never does.
            var versionConnue = _latestManifest?.Version;
            var jeton = await _rafraichissement.GetAccessTokenAsync(default).ConfigureAwait(true) ?? string.Empty;
            var manifest = await _installation.FetchManifestAsync(jeton, default).ConfigureAwait(true);
            _accesRefuse = false;
            SetLatestManifest(manifest);
            LatestVersion = manifest.Version;
            RegarderLeDossier();
            // Disk reclamation runs on the thread pool without being awaited, using the new
            // manifest's file name.
            _ = Task.Run(() => _installation.ReclaimDiskSpace(manifest.Filename));
            // Compares the manifest version with the local one through
            // GameInstaller.IsNewerVersion. Setting the property runs its change hook, which
            // re-announces everything.
            UpdateAvailable = GameInstaller.IsNewerVersion(manifest.Version, _installation.LocalVersion);
            _derniereVerification = _horloge.GetUtcNow();

            // Status priority: pending agreement, then not installed, then a new version since the
            // last check, then update available, then up to date.
            if (AccordALaPlaceDeJouer)
            {
                SetStatus(Localizer.Translate(StringTable.CachedText1212()), StatusKind.Warning);
                return;
            }

            if (!_installation.IsGameInstalled)
            {
                SetStatus(Localizer.Translate(StringTable.GameNotInstalledStatus()), StatusKind.Info);
                return;
            }

            if (UpdateAvailable && versionConnue is not null
                && !string.Equals(versionConnue, manifest.Version, StringComparison.Ordinal))
            {
                SetStatus(Localizer.Translate(StringTable.NewVersionPublishedStatus()), StatusKind.Success);
                return;
            }

            if (UpdateAvailable)
            {
                // Under one minute since the check, the plain text is used; otherwise the
                // formatted text receives the minute count.
                SetStatus(MinutesDepuisVerification < 1
                    ? Localizer.Translate(StringTable.UpdateAvailableStatus())
                    : Localizer.TranslateFormat(StringTable.UpdateAvailableSinceFormat(), new object[] { MinutesDepuisVerification }),
                    StatusKind.Info);
                return;
            }

            SetStatus(Localizer.Translate(StringTable.UpToDateStatus()), StatusKind.Success);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // Only a 403 counts as refused access. Any other HTTP failure falls through to the
            // generic handler below.
            MarquerAccesRefuse();
        }
        catch (AudioStateException ex)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.CheckFailedStateFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(ex, StringTable.GetString4203()) }), StatusKind.Info);
        }
        catch (Exception ex)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.CheckFailedFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(ex, StringTable.GetString4203()) }), StatusKind.Info);
        }
    }

    /// <summary>
    /// Runs until Dispose cancels the token. Each round waits the interval on _horloge and then
    /// checks only when no download, activation or failed download is pending, so a skipped round
    /// waits another full interval. Cancellation during the wait ends the loop quietly.
    /// </summary>
    private async Task SurveillerLesNouvellesVersionsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(IntervalleDeVerification, _horloge, ct).ConfigureAwait(true);
                if (!IsWorking && !ActivationEnCours && !_aEchoue)
                {
                    await CheckForUpdatesAsync().ConfigureAwait(true);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Raises the refused flag and posts its text. The status call re-announces Etat, which now
    /// reads AccesRequis.
    /// </summary>
    private void MarquerAccesRefuse()
    {
        _accesRefuse = true;
        SetStatus(Localizer.Translate(StringTable.CachedText1211()), StatusKind.Info);
    }

    [RelayCommand]
    public void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    /// <summary>
    /// Installs or updates through the installer, with a fresh token for each request. Progress
    /// feeds the percentage, both sizes and the throughput. On success the versions and the
    /// manifest are taken from the installer. A 403 marks access as refused, a folder refusal posts
    /// its phrase, a cancellation goes back to the previous state, and any other failure posts its
    /// message as an error, which keeps the progress in its error form when bytes were received.
    /// </summary>
    private async Task InstallOrUpdateAsync()
    {
        if (_apercu is not null || IsWorking)
        {
            return;
        }

        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;
        Debit.Reset();
        _tailleRecue = string.Empty;
        _tailleTotale = string.Empty;
        DownloadProgress = 0;
        IsWorking = true;
        var progression = new Progress<Launcher.DownloadProgress>(p =>
        {
            Debit.RecordSample(p.BytesReceived, p.TotalBytes);
            _tailleRecue = ByteSizeText.Format(p.BytesReceived);
            _tailleTotale = ByteSizeText.Format(p.TotalBytes);
            DownloadProgress = p.Percent;
            NotifierLaProgression();
        });

        try
        {
            var manifest = await _installation.InstallOrUpdateAsync(
                async c => await _rafraichissement.GetAccessTokenAsync(c).ConfigureAwait(false) ?? string.Empty,
                progression, ct).ConfigureAwait(true);
            _accesRefuse = false;
            IsWorking = false;
            DownloadProgress = 0;
            SetLatestManifest(manifest);
            LatestVersion = manifest.Version;
            InstalledVersion = _installation.LocalVersion;
            UpdateAvailable = GameInstaller.IsNewerVersion(manifest.Version, _installation.LocalVersion);
            _derniereVerification = _horloge.GetUtcNow();
            RegarderLeDossier();
            SetStatus(Localizer.Translate(StringTable.UpToDateStatus()), StatusKind.Success);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            IsWorking = false;
            DownloadProgress = 0;
            SetStatus(string.Empty, StatusKind.Info);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            IsWorking = false;
            DownloadProgress = 0;
            MarquerAccesRefuse();
        }
        catch (RefusalException ex)
        {
            IsWorking = false;
            SignalerUnRefusDuDossier(ex);
        }
        catch (Exception ex)
        {
            IsWorking = false;
            SetStatus(ErrorClassifier.LogAndGetDisplayMessage(ex, nameof(InstallOrUpdateAsync)), StatusKind.Error);
        }
    }

    /// <summary>
    /// Maps each key result to its translated refusal. An unlisted result falls back to a generic
    /// formatted text.
    /// </summary>
    private static string MessageDeRefus(KeyResult issue) => issue.Resultat switch
    {
        ResultatCleAlpha.Inconnue => Localizer.Translate(StringTable.GetString2111()),
        ResultatCleAlpha.Expiree => Localizer.Translate(StringTable.GetString2113()),
        ResultatCleAlpha.Epuisee => Localizer.Translate(StringTable.GetString2115()),
        ResultatCleAlpha.DejaUtilisee => Localizer.Translate(StringTable.GetString2117()),
        ResultatCleAlpha.TropDEssais => Localizer.Translate(StringTable.GetString2119()),
        ResultatCleAlpha.AccesRetire => Localizer.Translate(StringTable.GetString2121()),
        ResultatCleAlpha.SessionExpiree => Localizer.Translate(StringTable.CachedText1166()),
        _ => Localizer.TranslateFormat(StringTable.GetString2123(),
            new object[] { Localizer.Translate(StringTable.CachedText1178()) }),
    };

    /// <summary>
    /// Activates the key typed in CleAlpha. An accepted key, or one the account already holds,
    /// refreshes the session so the new access counts and then checks the access again. A refused
    /// key posts its reason as a warning, and a failure posts its message as an error.
    /// </summary>
    private async Task ActiverCleAsync()
    {
        if (_apercu is not null || ActivationEnCours)
        {
            return;
        }

        var cle = CleAlpha.Trim();
        if (cle.Length == 0)
        {
            SetStatus(MessageDeRefus(new KeyResult(ResultatCleAlpha.Inconnue)), StatusKind.Warning);
            return;
        }

        ActivationEnCours = true;
        try
        {
            var jeton = await _rafraichissement.GetAccessTokenAsync(default).ConfigureAwait(true) ?? string.Empty;
            var issue = await _auth!.ActiverUneCleAsync(jeton, cle, default).ConfigureAwait(true);
            if (issue.Resultat is ResultatCleAlpha.Acceptee or ResultatCleAlpha.DejaDetenue)
            {
                CleAlpha = string.Empty;
                await RafraichirSessionAsync().ConfigureAwait(true);
                await VerifierAccesApresCleAsync(string.Empty).ConfigureAwait(true);
            }
            else
            {
                SetStatus(MessageDeRefus(issue), StatusKind.Warning);
            }
        }
        catch (Exception ex)
        {
            SetStatus(ErrorClassifier.LogAndGetDisplayMessage(ex, nameof(ActiverCleAsync)), StatusKind.Error);
        }
        finally
        {
            ActivationEnCours = false;
        }
    }

    /// <summary>
    /// Clears the refused flag so the recheck decides again. If the server still refuses, a warning
    /// replaces the success text.
    /// </summary>
    private async Task VerifierAccesApresCleAsync(string messageSiOuvert)
    {
        _accesRefuse = false;
        await CheckForUpdatesAsync().ConfigureAwait(true);
        if (_accesRefuse)
        {
            SetStatus(Localizer.Translate(StringTable.GetString2125()), StatusKind.Warning);
        }
        else
        {
            SetStatus(messageSiOuvert, StatusKind.Success);
        }
    }

    /// <summary>
    /// Returns false without any notification when the refresh fails. On success, it re-announces
    /// the names derived from the session.
    /// </summary>
    private async Task<bool> RafraichirSessionAsync()
    {
        if (!await _rafraichissement.TryRefreshAsync(default).ConfigureAwait(true))
        {
            return false;
        }

        OnPropertyChanged(StringTable.CachedString3691());
        OnPropertyChanged(StringTable.GetString4208());
        OnPropertyChanged(StringTable.GetString4209());
        OnPropertyChanged(StringTable.GetString4210());
        OnPropertyChanged(StringTable.GetString4211());
        return true;
    }

    /// <summary>
    /// Launch path with its checks in order: refused access, terms, agreement, folder root,
    /// executable file. Only then are the start and end callbacks raised. The end callback always
    /// runs, and it receives false if anything below fails or throws.
    /// </summary>
    [RelayCommand]
    public async Task Play()
    {
        if (_accesRefuse)
        {
            MarquerAccesRefuse();
            return;
        }

        if (!TextesAcceptes())
        {
            SetStatus(Localizer.Translate(StringTable.TermsNotAcceptedStatus()), StatusKind.Error);
            return;
        }

        if (!await AccordPretAsync().ConfigureAwait(true))
        {
            return;
        }

        // Clears the last folder phrase so an old refusal does not stay on screen through the
        // launch.
        _evenementDuDossier = string.Empty;
        // The root is resolved off the UI thread; null means no usable folder.
        var racine = await Task.Run(_installation.Dossier.GetRoot).ConfigureAwait(true);
        if (racine is null)
        {
            SetStatus(Localizer.Translate(StringTable.StringEntry2569()), StatusKind.Warning);
            return;
        }

        // Falls back to the path resolved from the install when no installed executable path is
        // recorded.
        var exe = _installation.InstalledExecutablePath ?? _installation.ResolveInstallPath(null);
        if (!File.Exists(exe))
        {
            SetStatus(Localizer.Translate(StringTable.ExecutableMissingStatus()), StatusKind.Warning);
            return;
        }

        Signaler(QuandLeLancementCommence);
        var parti = false;
        try
        {
            parti = await LancerLeJeuAsync(exe, racine).ConfigureAwait(true);
        }
        finally
        {
            // The lambda reads parti only when it runs, so the end callback receives its final
            // value even when an exception escapes.
            Signaler(() => QuandLeLancementFinit?.Invoke(parti));
        }
    }

    /// <summary>
    /// Verifies the executable, refreshes the manifest if possible, and stops on a newer mandatory
    /// version. It then obtains and validates a ticket, confirms the folder root is unchanged, and
    /// only then starts the process. Every refusal posts a status and returns false.
    /// </summary>
    private async Task<bool> LancerLeJeuAsync(string exe, GameRoot racine)
    {
        bool integre;
        string detail;
        try
        {
            (integre, detail) = await Task.Run(_installation.VerifyInstalledExecutable).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallationLogger.LogError(ex);
            SetStatus(Localizer.Translate(StringTable.IntegrityCheckFailedStatus()), StatusKind.Error);
            return false;
        }

        // A mismatch flags an update, so Etat reads an update state instead of AJour.
        if (!integre)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.IntegrityMismatchFormat(), new object[] { detail }), StatusKind.Error);
            UpdateAvailable = true;
            return false;
        }

        // Best-effort refresh: any failure keeps the last known manifest and the launch continues.
        if (!string.IsNullOrEmpty(_session.AccessToken))
        {
            try
            {
                var jeton = await _rafraichissement.GetAccessTokenAsync(default).ConfigureAwait(true) ?? string.Empty;
                var manifest = await _installation.FetchManifestAsync(jeton, default).ConfigureAwait(true);
                SetLatestManifest(manifest);
                LatestVersion = manifest.Version;
                UpdateAvailable = GameInstaller.IsNewerVersion(manifest.Version, _installation.LocalVersion);
                _derniereVerification = _horloge.GetUtcNow();
            }
            catch
            {
            }
        }

        // Uses whichever manifest is known, fresh or not; a newer mandatory version stops the
        // launch.
        if (_latestManifest is not null && _latestManifest.IsMandatory
            && GameInstaller.IsNewerVersion(_latestManifest.Version, _installation.LocalVersion))
        {
            UpdateAvailable = true;
            SetStatus(Localizer.Translate(StringTable.MandatoryUpdateRequiredStatus()), StatusKind.Warning);
            return false;
        }

        // Checked after the refresh, so a session without a token stops here with the session
        // text.
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            SetStatus(Localizer.Translate(StringTable.CachedText1166()), StatusKind.Error);
            return false;
        }

        string gameTicket;
        try
        {
            SetStatus(Localizer.Translate(StringTable.RequestingTicketStatus()), StatusKind.Info);
            gameTicket = await DemanderUnTicketAsync().ConfigureAwait(true);
        }
        catch (ForbiddenRequestException)
        {
            MarquerAccesRefuse();
            return false;
        }
        catch (TicketRequiredException)
        {
            await AccordExigeAuTicketAsync().ConfigureAwait(true);
            return false;
        }
        catch (Exception ex)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.TicketFailedFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(ex, StringTable.GetString4200()) }), StatusKind.Error);
            return false;
        }

        // A ticket rejected by GameLauncher is reported as a ticket failure and is never passed to
        // the process.
        if (!GameLauncher.IsValidTicket(gameTicket))
        {
            SetStatus(Localizer.TranslateFormat(StringTable.TicketFailedFormat(),
                new object[] { Localizer.Translate(StringTable.CachedText1176()) }), StatusKind.Error);
            return false;
        }

        // Le dossier a pu changer pendant la demande du ticket.
        if (await Task.Run(_installation.Dossier.GetRoot).ConfigureAwait(true) != racine)
        {
            SetStatus(Localizer.Translate(StringTable.StringEntry2569()), StatusKind.Warning);
            return false;
        }

        var parti = false;
        try
        {
            // The monitor starts only on success, which makes Etat turn to EnJeu. An exception
            // from either call is reported as a launch error and leaves parti as it was.
            parti = Lancer(exe, gameTicket);
            if (parti)
            {
                _suiviDuJeu.Launch(exe);
            }

            SetStatus(
                Localizer.Translate(parti ? StringTable.GameLaunchedStatus() : StringTable.GameLaunchFailedStatus()),
                parti ? StatusKind.Success : StatusKind.Error);

            if (parti)
            {
                QuandLeJeuPart?.Invoke();
            }
        }
        catch (Exception ex)
        {
            SetStatus(Localizer.TranslateFormat(StringTable.LaunchErrorFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(ex, StringTable.GetString4200()) }), StatusKind.Error);
        }

        return parti;
    }

    public Action? QuandLeLancementCommence { get; init; }

    public Action<bool>? QuandLeLancementFinit { get; init; }

    /// <summary>
    /// Runs a host callback and logs and swallows any exception, so a faulty callback cannot break
    /// the launch sequence.
    /// </summary>
    private static void Signaler(Action? signal)
    {
        if (signal is null)
        {
            return;
        }

        try
        {
            signal();
        }
        catch (Exception ex)
        {
            InstallationLogger.LogWarning(ex);
        }
    }

    public Action? QuandLeJeuPart { get; init; }

    /// <summary>
    /// Requests a ticket with the current token. On 401 only, the session is refreshed once and the
    /// request is retried with the session's access token. If the refresh fails, the original 401
    /// is rethrown. Other errors propagate to LancerLeJeuAsync, which maps them.
    /// </summary>
    private async Task<string> DemanderUnTicketAsync()
    {
        var jeton = await _rafraichissement.GetAccessTokenAsync(default).ConfigureAwait(true) ?? string.Empty;
        HttpRequestException refus;
        try
        {
            return (await _auth!.RequestTicketAsync(jeton, default).ConfigureAwait(true)).Ticket;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            refus = ex;
        }

        if (!await _rafraichissement.TryRefreshAsync(default).ConfigureAwait(true))
        {
            throw refus;
        }

        return (await _auth!.RequestTicketAsync(_session.AccessToken ?? string.Empty, default).ConfigureAwait(true)).Ticket;
    }

    /// <summary>
    /// While the game runs, logout first asks for confirmation; otherwise it logs out directly.
    /// </summary>
    [RelayCommand]
    public async Task LogoutAsync()
    {
        // Jeu ouvert : on demande d'abord confirmation.
        if (JeuOuvert)
        {
            MenuOuvert = false;
            ConfirmationDeDeconnexionOuverte = true;
            return;
        }

        await SeDeconnecterAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Cancels any download, then clears local tokens and the session before trying server
    /// revocation. The local logout therefore happens whether or not revocation succeeds, and a
    /// revocation error is ignored. _onLogout always runs last.
    /// </summary>
    private async Task SeDeconnecterAsync()
    {
        if (_downloadCts is not null)
        {
            await _downloadCts.CancelAsync().ConfigureAwait(true);
        }

        // Révoquer côté serveur : le jeton est lu AVANT l'effacement.
        bool aDuJeton = _tokenStore.TryReadToken(out var refreshAvantEffacement) && !string.IsNullOrEmpty(refreshAvantEffacement);
        _tokenStore.DeleteAllTokens();
        _session.Clear();
        if (aDuJeton)
        {
            try
            {
                await _auth!.RevokeAsync(refreshAvantEffacement!, default).ConfigureAwait(true);
            }
            catch (Exception) { }
        }

        _onLogout();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Idempotent through _libere. Unhooks the monitor, cancels and then disposes the watcher
    /// source, which ends its loop, and disposes any download source.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing || _libere)
        {
            return;
        }

        _libere = true;
        _suiviDuJeu.Change -= AuChangementDuJeu;
        _surveillance.Cancel();
        _surveillance.Dispose();
        _downloadCts?.Dispose();
        _downloadCts = null;
    }

    #region Dossier d'installation

    public bool ChoixDuDossierVisible => Affichage.ChoixDuDossierVisible;
    public bool DossierIntrouvableVisible => Affichage.DossierIntrouvableVisible;
    public string CheminDuJeu => Affichage.CheminDuJeu;
    public bool PlaceDuDossierVisible => Affichage.PlaceDuDossierVisible;
    public string PlaceDuDossier => Affichage.PlaceDuDossier;
    public bool PhraseDuDossierVisible => Affichage.PhraseDuDossierVisible;

    // La ligne du dialogue et la phrase qui la suit se montrent ensemble.
    public bool BlocDuDossierVisible => ChoixDuDossierVisible || PhraseDuDossierVisible;

    public string PhraseDuDossier => Affichage.PhraseDuDossier;

    public bool DossierParDefautVisible => Affichage.DossierParDefautVisible;

    public string LibelleChoisir => Affichage.LibelleChoisir;

    // Les faits du dossier ; sous l'aperçu, l'état invente les siens.
    private (string emplacementDuJeu, string place, bool dossierChoisi, string phrase, bool illisible)
        FaitsDuDossier()
    {
        // In preview, the folder facts come from the preview data, with null texts turned into
        // empty strings.
        if (_apercu is not null)
        {
            var decor = _apercuDonnees.GetValueOrDefault();
            return (decor.CheminDuJeu ?? string.Empty, decor.PlaceDuDossier
                ?? string.Empty, decor.DossierChoisi, decor.PhraseDuDossier
                ?? string.Empty, decor.DossierIllisible);
        }

        var dossier = _installation.Dossier;
        // A recorded gesture phrase wins over the phrase of the folder's state.
        var evenement = _evenementDuDossier.Length > 0
            ? _evenementDuDossier
            : PhraseDeLEtat(dossier);
        return (_installation.InstallDirectory, _placeDuDossier, dossier.EstChoisi, evenement, dossier.Etat == EtatDuDossier.Illisible);
    }

    /// <summary>La phrase honnête d'un dossier non utilisable.</summary>
    private string PhraseDeLEtat(DataFolder dossier) => dossier.Etat switch
    {
        EtatDuDossier.Introuvable => Localizer.TranslateFormat(StringTable.StringEntry2575(), new object[] { dossier.Racine.Jeu }),
        EtatDuDossier.NonReconnu => Localizer.TranslateFormat(StringTable.StringEntry2577(), new object[] { dossier.Racine.Jeu }),
        EtatDuDossier.Illisible => Localizer.Translate(StringTable.StringEntry2579()),
        EtatDuDossier.ARecreer => Localizer.TranslateFormat(StringTable.StringEntry2573(), new object[] { dossier.Racine.Jeu }),
        _ => string.Empty,
    };

    /// <summary>
    /// Only these three folder states make Etat read DossierIntrouvable; ARecreer does not.
    /// </summary>
    private bool DossierInutilisable => _installation.Dossier.Etat
        is EtatDuDossier.Introuvable or EtatDuDossier.NonReconnu or EtatDuDossier.Illisible;

    /// <summary>
    /// La phrase d'un refus : chaque motif nomme ses grandeurs avant de dire quoi faire.
    /// </summary>
    public static string PhraseDuRefus(RefusalReason refus)
    {
        // Throws on null. Each motif selects its own text, and the formatted ones take the
        // refusal's arguments by position.
        ArgumentNullException.ThrowIfNull(refus, StringTable.CachedString3820());
        var arguments = refus.Arguments;
        return refus.Motif switch
        {
            MotifDeRefus.Reseau => Localizer.Translate(StringTable.StringEntry2583()),
            MotifDeRefus.Amovible => Localizer.Translate(StringTable.StringEntry2585()),
            MotifDeRefus.Lecteur => Localizer.Translate(StringTable.StringEntry2587()),
            MotifDeRefus.Format => Localizer.TranslateFormat(StringTable.StringEntry2589(), new object[] { Argument(0) }),
            MotifDeRefus.Lien => Localizer.Translate(StringTable.StringEntry2591()),
            MotifDeRefus.LienDedans => Localizer.TranslateFormat(StringTable.StringEntry2593(), new object[] { Argument(0) }),
            MotifDeRefus.Systeme => Localizer.Translate(StringTable.StringEntry2595()),
            MotifDeRefus.Synchronise => Localizer.Translate(StringTable.StringEntry2597()),
            MotifDeRefus.Launcher => Localizer.Translate(StringTable.StringEntry2599()),
            MotifDeRefus.LauncherDedans => Localizer.Translate(StringTable.StringEntry2601()),
            MotifDeRefus.DejaLa => Localizer.Translate(StringTable.StringEntry2603()),
            MotifDeRefus.TropLong => Localizer.TranslateFormat(StringTable.StringEntry2605(), new object[] { Argument(0) }),
            MotifDeRefus.Admin => Localizer.Translate(StringTable.StringEntry2607()),
            MotifDeRefus.Existe => Localizer.TranslateFormat(StringTable.StringEntry2609(), new object[] { Argument(0) }),
            MotifDeRefus.AncienDossier => Localizer.Translate(StringTable.StringEntry2611()),
            MotifDeRefus.Ecriture => Localizer.Translate(StringTable.StringEntry2613()),
            MotifDeRefus.Place => Localizer.TranslateFormat(StringTable.StringEntry2615(), new object[] { Argument(0), Argument(1), Argument(2) }),
            MotifDeRefus.Installe => Localizer.TranslateFormat(StringTable.StringEntry2617(), new object[] { Argument(0) }),
            MotifDeRefus.OperationEnCours => Localizer.Translate(StringTable.StringEntry2619()),
            MotifDeRefus.DossierIntrouvable => Localizer.TranslateFormat(StringTable.StringEntry2621(), new object[] { Argument(0) }),
            MotifDeRefus.Etranger => Localizer.TranslateFormat(StringTable.StringEntry2623(), new object[] { Argument(0) }),
            MotifDeRefus.JeuPerdu => Localizer.TranslateFormat(StringTable.StringEntry2625(), new object[] { Argument(0) }),
            MotifDeRefus.Reglage => Localizer.TranslateFormat(StringTable.StringEntry2627(), new object[] { Argument(0) }),
            _ => Localizer.Translate(StringTable.StringEntry2581()),
        };

        // Missing arguments become empty: a Place refusal with only two arguments fills its third
        // slot with an empty string.
        string Argument(int i) => i < arguments.Count ? arguments[i] : string.Empty;
    }

    /// <summary>
    /// Mesure la place libre du volume cible et la compare à ce que l'installation demande.
    /// </summary>
    private void RegarderLeDossier()
    {
        // The preview keeps its invented folder facts.
        if (_apercu is not null)
        {
            return;
        }

        // Refreshes the installer's folder state before reading it. The space text is cleared, and
        // it is rebuilt only when a manifest with a positive size exists and the folder is usable.
        _installation.GetDossierState();
        _placeDuDossier = string.Empty;

        var manifest = _latestManifest;
        if (manifest is not null && manifest.SizeBytes > 0 && _installation.Dossier.EstUtilisable)
        {
            var cible = _installation.Dossier.Racine.Chemin;
            // Measures the folder itself if it exists, otherwise its parent, so a folder not yet
            // created still gets a figure.
            var mesure = Directory.Exists(cible) ? cible : Path.GetDirectoryName(cible) ?? cible;
            var disponible = _installation.MesurerEspaceLibre(mesure);
            // A negative result means the space could not be measured, and the text stays empty.
            if (disponible >= 0)
            {
                // L'archive, son extraction et les fichiers de restauration, plus une marge de 200 Mio.
                const long margeDemandee = 200L * 1024 * 1024;
                // Worked example: a 2 GiB archive of 2,147,483,648 bytes gives 11,811,160,064,
                // plus 209,715,200, so 12,020,875,264 bytes are requested. The product is
                // truncated to a long.
                var demande = (long)(manifest.SizeBytes * 5.5) + margeDemandee;
                var volume = Path.GetPathRoot(cible) ?? cible;
                _placeDuDossier = Localizer.TranslateFormat(StringTable.StringEntry2560(),
                    new object[] { ByteSizeText.Format(disponible), volume, ByteSizeText.Format(demande) });
            }
        }
    }

    /// <summary>
    /// Ignored in preview, while busy, or when the choice is hidden, and a cancelled dialog changes
    /// nothing. The choice runs on the thread pool with the install flag and download size captured
    /// on the UI thread.
    /// </summary>
    [RelayCommand]
    public async Task ChoisirUnDossierAsync()
    {
        if (_apercu is not null || IsWorking || !ChoixDuDossierVisible)
        {
            return;
        }

        var depart = Path.GetDirectoryName(_installation.Dossier.Racine.Chemin);
        var choisi = await DemanderUnDossier(depart).ConfigureAwait(true);
        if (choisi == null)
        {
            return;
        }

        var taille = _latestManifest?.SizeBytes;
        var jeuInstalle = JeuInstalle;
        // Confirmation is true only when the same path is picked again right after a JeuPerdu
        // refusal of that path.
        var confirme = string.Equals(_abandonAConfirmer, choisi, StringComparison.Ordinal);
        var resultat = await Task.Run(() => _installation.Dossier.Choose(
            choisi, jeuInstalle, taille, confirme)).ConfigureAwait(true);
        ApresUnGesteSurLeDossier(resultat, choisi);
    }

    /// <summary>
    /// Reset counterpart of ChoisirUnDossierAsync. GesteDuDefaut is the key recorded for this
    /// gesture in _abandonAConfirmer, so it can never match a chosen path.
    /// </summary>
    [RelayCommand]
    public async Task RevenirAuDossierParDefautAsync()
    {
        if (_apercu is not null || IsWorking || !DossierParDefautVisible)
        {
            return;
        }

        var jeuInstalle = JeuInstalle;
        var confirme = string.Equals(_abandonAConfirmer, GesteDuDefaut, StringComparison.Ordinal);
        var resultat = await Task.Run(() => _installation.Dossier.ResetToDefault(jeuInstalle, confirme)).ConfigureAwait(true);
        ApresUnGesteSurLeDossier(resultat, GesteDuDefaut);
    }

    /// <summary>
    /// Clears the gesture phrase and any pending confirmation, measures the folder again and
    /// rereads the local version. A manifest check follows only if the folder has become usable.
    /// </summary>
    [RelayCommand]
    public async Task ReessayerLeDossierAsync()
    {
        if (_apercu is not null || IsWorking)
        {
            return;
        }

        _evenementDuDossier = string.Empty;

        // Un autre geste sort de l'état « à confirmer ».
        _abandonAConfirmer = null;
        RegarderLeDossier();
        InstalledVersion = _installation.LocalVersion;
        NotifyDerived();

        if (!DossierInutilisable)
        {
            await CheckForUpdatesAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Turns a folder outcome into a phrase and a status. A JeuPerdu refusal remembers the gesture
    /// for confirmation, and any other outcome forgets it. The phrase is the refusal text, the note
    /// that the old folder was kept, or empty so the state phrase shows. Chosen, found and default
    /// outcomes are successes; anything else is a warning.
    /// </summary>
    private void ApresUnGesteSurLeDossier(RefusalRecord resultat, string geste)
    {
        // Le jeu perdu se confirme par un second geste identique.
        _abandonAConfirmer = resultat.Refus?.Motif == MotifDeRefus.JeuPerdu ? geste : null;

        string message;
        StatusKind kind;
        var evenement = resultat.Issue == IssueDuChoix.Refuse
            ? PhraseDuRefus(resultat.Refus!)
            : resultat.AncienneGardee is { } ancienne
                ? Localizer.TranslateFormat(StringTable.StringEntry2571(), new object[] { ancienne })
                : string.Empty;
        _evenementDuDossier = evenement;

        RegarderLeDossier();
        InstalledVersion = _installation.LocalVersion;

        (message, kind) = resultat.Issue switch
        {
            IssueDuChoix.Choisi => (Localizer.Translate(StringTable.StringEntry2563()), StatusKind.Success),
            IssueDuChoix.Retrouve => (Localizer.Translate(StringTable.StringEntry2565()), StatusKind.Success),
            IssueDuChoix.ParDefaut => (Localizer.Translate(StringTable.StringEntry2567()), StatusKind.Success),
            _ => (Localizer.Translate(StringTable.StringEntry2569()), StatusKind.Warning),
        };

        SetStatus(message, kind);
    }

    /// <summary>
    /// Records the phrase of a thrown refusal, measures the folder again and posts the folder
    /// status as an error.
    /// </summary>
    private void SignalerUnRefusDuDossier(RefusalException refus)
    {
        _evenementDuDossier = PhraseDuRefus(refus.Refus);
        RegarderLeDossier();
        SetStatus(Localizer.Translate(StringTable.StringEntry2569()), StatusKind.Error);
    }
    #endregion

    #region Ouvrir le dossier du jeu

    /// <summary>
    /// <c>true</c> tant que le dossier du jeu peut s'ouvrir : jeu installé et aucun
    /// téléchargement en cours.
    /// </summary>
    public bool DossierDuJeuOuvrable
        => Donnees.JeuInstalle && Etat != EtatJeu.Telechargement;

    // Le geste inerte explique pourquoi.
    public string? InfobulleDuDossierDuJeu
    {
        get
        {
            if (DossierDuJeuOuvrable)
            {
                return null;
            }

            // Explains the disabled folder action: one text while downloading over an installed
            // game, one for a missing folder, and a third otherwise.
            return Etat switch
            {
                EtatJeu.Telechargement when Donnees.JeuInstalle => Localizer.Translate(StringTable.GetString2067()),
                EtatJeu.DossierIntrouvable => Localizer.Translate(StringTable.GetString2065()),
                _ => Localizer.Translate(StringTable.GetString2063()),
            };
        }
    }

    /// <summary>
    /// Closes the menu first. It is ignored in preview or when the folder cannot be opened, and a
    /// failed open gives a neutral notice.
    /// </summary>
    [RelayCommand]
    public async Task OuvrirLeDossierDuJeuAsync()
    {
        MenuOuvert = false;
        if (_apercu is not null || !DossierDuJeuOuvrable)
        {
            return;
        }

        if (!await OuvrirLeDossierProuveAsync(_installation, OuvrirUnDossier).ConfigureAwait(true))
        {
            Informer(Localizer.Translate(StringTable.GetString2069()));
        }
    }

    /// <summary>
    /// For callers outside the dashboard. It validates its arguments and returns false without
    /// touching the disk when the game is not installed.
    /// </summary>
    public static Task<bool> OuvrirLeDossierDuJeuHorsDuTableauAsync(
        GameInstaller installation,
        Func<string, Task<bool>> ouvrirUnDossier)
    {
        ArgumentNullException.ThrowIfNull(installation, StringTable.StringSlot1042());
        ArgumentNullException.ThrowIfNull(ouvrirUnDossier, StringTable.CachedString3821());
        return installation.IsGameInstalled
            ? OuvrirLeDossierProuveAsync(installation, ouvrirUnDossier)
            : Task.FromResult(false);
    }

    /// <summary>
    /// Resolves the root off the UI thread and checks the installation again afterwards, then opens
    /// the root's game folder. It returns false whenever either check fails.
    /// </summary>
    private static async Task<bool> OuvrirLeDossierProuveAsync(
        GameInstaller installation,
        Func<string, Task<bool>> ouvrirUnDossier)
    {
        var racine = await Task.Run(installation.Dossier.GetRoot).ConfigureAwait(true);
        var ouvert = racine is not null && installation.IsGameInstalled;
        if (ouvert)
        {
            ouvert = await ouvrirUnDossier(racine!.Jeu).ConfigureAwait(true);
        }
        return ouvert;
    }

    #endregion

    #region Déconnexion

    public bool ConfirmationDeDeconnexionOuverte
    {
        get => _confirmationDeDeconnexion;
        private set => SetProperty(ref _confirmationDeDeconnexion, value, StringTable.StringAt383());
    }

    /// <summary>
    /// The preview treats EnJeu as an open game; otherwise the monitor decides.
    /// </summary>
    private bool JeuOuvert => _apercu is { } apercu
        ? apercu == EtatJeu.EnJeu
        : _suiviDuJeu.IsRunning;

    /// <summary>
    /// Closes the dialog first. _deconnexionEnCours blocks a second run and disables the secondary
    /// actions, and finally resets it even if closing the game or logging out throws. A running
    /// game is closed and awaited before logout.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmerLaDeconnexionAsync()
    {
        ConfirmationDeDeconnexionOuverte = false;
        if (_apercu is not null || _deconnexionEnCours)
        {
            return;
        }

        _deconnexionEnCours = true;
        OnPropertyChanged(StringTable.CachedString3811());
        try
        {
            if (JeuOuvert)
            {
                Informer(Localizer.Translate(StringTable.GetString2073()));
                await _suiviDuJeu.CloseGameAsync().ConfigureAwait(true);
            }

            await SeDeconnecterAsync().ConfigureAwait(true);
        }
        finally
        {
            _deconnexionEnCours = false;
            OnPropertyChanged(StringTable.CachedString3811());
        }
    }

    [RelayCommand]
    public void AnnulerLaDeconnexion()
    {
        ConfirmationDeDeconnexionOuverte = false;
    }

    #endregion

    /// <summary>
    /// Collapse flags read straight from the panel store.
    /// </summary>
    public bool PiloteReplie => Panneaux.Has(PanneauxDuTableau.Pilote);
    public bool JournalReplie => Panneaux.Has(PanneauxDuTableau.Journal);
    public bool ColonneDeGaucheRepliee => Panneaux.Has(PanneauxDuTableau.Gauche);

    /// <summary>
    /// Only the three collapsible panels toggle, and other values are ignored. The stored flag is
    /// flipped and the three collapse properties are re-announced.
    /// </summary>
    [RelayCommand]
    public void BasculerLePanneau(PanneauxDuTableau panneau)
    {
        if (panneau is not (PanneauxDuTableau.Pilote or PanneauxDuTableau.Journal or PanneauxDuTableau.Gauche))
        {
            return;
        }

        Panneaux.SetPanel(panneau, !Panneaux.Has(panneau));
        SignalerLesPanneaux();
    }

    private void SignalerLesPanneaux()
    {
        OnPropertyChanged(StringTable.CachedString3822());
        OnPropertyChanged(StringTable.CachedString3823());
        OnPropertyChanged(StringTable.CachedString3824());
    }

    // Le support propre à ce launcher, injecté par le démarrage.
    public AuthService? ClientDuSupport { get; init; }

    /// <summary>
    /// Only an actual change re-announces the dependent names and the emblem group.
    /// </summary>
    public FicheDuSupportViewModel? FicheDuSupport
    {
        get => _ficheDuSupport;
        private set
        {
            if (SetProperty(ref _ficheDuSupport, value, StringTable.StringAt429()))
            {
                OnPropertyChanged(StringTable.StringAt382());
                OnPropertyChanged(StringTable.CachedString3825());
                NotifierLEmbleme();
            }
        }
    }

    /// <summary>
    /// L'identifiant que le support reçoit et que la fiche affiche.
    /// </summary>
    public string? IdDeJoueur => _apercu is not null
        ? IdDeJoueurDApercu
        : _session.UserId == Guid.Empty
            ? null
            : FormulaireDuSupport.IdentifiantCourt(_session.UserId);

    /// <summary>L'identifiant montré par l'aperçu.</summary>
    public string? IdDeJoueurDApercu { get; init; }

    public bool FicheDuSupportOuverte => FicheDuSupport is not null;

    /// <summary>
    /// Closes the menu and leaves an open sheet as it is. A sheet closed during its send is
    /// restored unchanged. Otherwise a new sheet gets the injected support client, falling back to
    /// the auth service outside preview, plus a token source, the installed version only when
    /// installed, and FermerLeSupport. The sheet is shown before SonderAsync is awaited.
    /// </summary>
    [RelayCommand]
    public async Task ContacterLeSupportAsync()
    {
        MenuOuvert = false;
        if (FicheDuSupport is not null)
        {
            return;
        }

        // La fiche fermée pendant l'envoi attend encore sa réponse : elle reprend telle quelle.
        if (_ficheFermeePendantLEnvoi is { } en_attente)
        {
            _ficheFermeePendantLEnvoi = null;
            FicheDuSupport = en_attente;
            return;
        }

        var client = ClientDuSupport ?? (_apercu is null ? _auth : null);
        var jeton = _apercu is null
            ? new Func<CancellationToken, Task<string?>>(_rafraichissement.GetAccessTokenAsync)
            : AucunJeton;
        var fiche = new FicheDuSupportViewModel(
            client,
            Brouillon,
            jeton,
            Donnees.JeuInstalle ? InstalledVersion : null,
            PorteDuSupport.TableauDeBord,
            FermerLeSupport,
            _horloge)
        {
            CopierLeTexte = CopierLeTexte,
            OuvrirLaPage = OuvrirLaPage,
            IdDeJoueurDuCompte = IdDeJoueur,
        };
        FicheDuSupport = fiche;
        await fiche.SonderAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A sheet that is still sending is set aside instead of dropped. Either way, the sheet closes
    /// on screen.
    /// </summary>
    [RelayCommand]
    public void FermerLeSupport()
    {
        // L'envoi en cours n'est jamais coupé : la fiche mise à l'écart attend sa réponse.
        if (FicheDuSupport is { EnvoiEnCours: true } en_vol)
        {
            _ficheFermeePendantLEnvoi = en_vol;
        }

        FicheDuSupport = null;
    }

    /// <summary>Pas de jeton dans l'aperçu.</summary>
    private static Task<string?> AucunJeton(CancellationToken _) => Task.FromResult<string?>(null);

    /// <summary>
    /// Generated toolkit hook. A busy change alters Etat, so everything is re-announced.
    /// </summary>
    partial void OnIsWorkingChanged(bool value)
    {
        NotifyDerived();
    }

    /// <summary>
    /// Progress ticks re-announce only the progress group, one more name and the emblem, not the
    /// full set.
    /// </summary>
    partial void OnDownloadProgressChanged(int value)
    {
        NotifierLaProgression();
        OnPropertyChanged(StringTable.CachedString3793());
        NotifierLEmbleme();
    }

    partial void OnInstalledVersionChanged(string value)
    {
        NotifyDerived();
    }

    partial void OnLatestVersionChanged(string value)
    {
        NotifyDerived();
    }

    partial void OnUpdateAvailableChanged(bool value)
    {
        NotifyDerived();
    }

    /// <summary>
    /// Activation changes only three names, which are re-announced here.
    /// </summary>
    partial void OnActivationEnCoursChanged(bool value)
    {
        OnPropertyChanged(StringTable.CachedString3805());
        OnPropertyChanged(StringTable.CachedString143());
        OnPropertyChanged(StringTable.CachedString142());
    }
}
