/*
 * Drives the account settings panel. At construction it reads the two-factor state from the auth
 * service, and it reads it again on demand. It also runs the export, recovery-code regeneration,
 * two-factor disabling and account deletion commands. Every server call first gets a token through
 * JetonAsync, which asks the refresh service. The long commands share the inherited IsBusy,
 * BusyMessage, ErrorMessage and InfoMessage banner state, and each resets the busy state in a
 * finally block. The three confirmation panes exclude one another: opening one closes the others
 * and wipes its own input, while host-supplied callbacks carry navigation out of the screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melvato.Shared.Juridique.Support;
using Auth;
using Launcher;
using Launcher.Core;
using Localization;
using Resources;
using Buffers;

namespace RennoNo.ViewModels;

/// <summary>
/// Écran des réglages du compte : le joueur y trouve son adresse et son identifiant (en lecture),
/// il relit l'état de sa double authentification, régénère ses codes de secours, désactive la 2E,
/// exporte ses données, peut effacer son propre compte et peut changer son pointeur de souris
/// entre le noir et l'or.
/// </summary>
public partial class AccountSettingsViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly UserSession _session;
    /// <summary>
    /// This is the only constructor dependency checked for null, and every server command gets its
    /// token through it.
    /// </summary>
    private readonly RefreshService _rafraichissement;
    /// <summary>
    /// These three callbacks are invoked without a null check by Back, EnrollTotp and a successful
    /// deletion, so a null one would throw when its action runs.
    /// </summary>
    private readonly Action _onBack;
    private readonly Action _onEnrollTotp;
    private readonly Action _onAccountDeleted;

    /// <summary>
    /// Cleared whenever the delete pane toggles, so a typed password never survives closing and
    /// reopening the pane.
    /// </summary>
    [ObservableProperty] private string _deletePassword = string.Empty;
    [ObservableProperty] private bool _showDeleteConfirm;
    [ObservableProperty] private bool _twoFactorEnabled;
    /// <summary>
    /// Starts true so no two-factor state is trusted until a read succeeds; together with
    /// _lectureTentee it separates "not read yet" from "read failed".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EtatDuCompteIllisible)),
     NotifyPropertyChangedFor(nameof(RelectureOfferte))] private bool _accountStateUnknown = true;
    /// <summary>
    /// Set by both branches of ChargerEtatDuCompteAsync and never cleared, so EtatDuCompteIllisible
    /// can only turn true once a first read attempt has finished. If there is no access token, the
    /// read is never attempted, the flag stays false and no failure is shown.
    /// </summary>
    private bool _lectureTentee;

    /// <summary>
    /// Null means two-factor is off or the state is unknown. A number is either the count the
    /// server reported or the count just regenerated.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TexteDesCodesDeSecours)),
     NotifyPropertyChangedFor("ServeurDitLesCodes")] private int? _codesDeSecoursRestants;

    [ObservableProperty] private bool _showRegenererLesCodes;
    [ObservableProperty] private string _codePourRegenerer = string.Empty;
    /// <summary>
    /// Holds the freshly generated codes joined for display. The codes panel is visible while this
    /// is non-empty, until JaiNoteMesCodes clears it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AfficheLesCodes))] private string _codesAffiches = string.Empty;

    [ObservableProperty] private string _disableTotpPassword = string.Empty;
    [ObservableProperty] private bool _showDisableTotpConfirm;

    /// <summary>
    /// Vrai quand une lecture de l'état du compte a été tentée et que cet état reste inconnu.
    /// </summary>
    public bool EtatDuCompteIllisible => AccountStateUnknown && _lectureTentee;

    /// <summary>Le texte des codes de secours restants — vide si le 2E n'est pas actif.</summary>
    public string TexteDesCodesDeSecours => CodesDeSecoursRestants switch
    {
        null => string.Empty,
        0 => Localizer.Translate(StringTable.GetString2137()),
        var n => Localizer.TranslateFormat(StringTable.GetString2135(), new object[] { n }),
    };

    /// <summary>Vrai quand le serveur a donné le nombre de codes de secours restants.</summary>
    public bool ServeurDitLesCodes => CodesDeSecoursRestants is not null;

    /// <summary>Vrai quand des codes de secours neufs sont à afficher.</summary>
    public bool AfficheLesCodes => !string.IsNullOrEmpty(CodesAffiches);

    /// <summary>
    /// Vrai quand il faut offrir le bouton de relecture : l'état est illisible et l'échec de la
    /// lecture laisse espérer qu'une nouvelle tentative aboutisse.
    /// </summary>
    public bool RelectureOfferte => EtatDuCompteIllisible && _relectureUtile;
    /// <summary>
    /// Set only in the failure branch, from the retryable classification of the exception. A later
    /// successful read leaves it as it is, but RelectureOfferte then stays false because
    /// AccountStateUnknown is false.
    /// </summary>
    private bool _relectureUtile;

    /// <summary>
    /// Le chemin du jeu, fourni par l'hôte : il est affiché en lecture seule. Vide s'il n'est
    /// pas connu.
    /// </summary>
    public string CheminDuJeu { get; init; } = string.Empty;

    /// <summary>Vrai quand un chemin du jeu est connu — l'UI en masque la ligne sinon.</summary>
    public bool CheminDuJeuVisible => !string.IsNullOrEmpty(CheminDuJeu);

    /// <summary>Booléen dédié à l'XAML : vrai ⇔ le pointeur doré est élu.</summary>
    public bool PointeurDOr
    {
        // Reads straight through to the controller instance, so no local copy can drift from it.
        get => Pointeur.Dore;
        set
        {
            // Returns early on an equal value, so a two-way binding that echoes the current value
            // neither rewrites the setting nor raises a redundant notification.
            if (value == Pointeur.Dore) return;
            // Writes into the controller instance itself. The change notification is raised by
            // hand because the state lives in that object, not in a generated backing field.
            Pointeur.SetGolden(value);
            OnPropertyChanged(StringTable.CachedString3770());
        }
    }

    /// <summary>Le pointeur choisi (la référence partagée avec l'hôte) — init-only : le réglage
    /// écrit dans la référence même, la fenêtre l'applique.</summary>
    public PointerController Pointeur { get; init; } = PointerController.Load();

    /// <summary>L'ouvreur du support, fourni par l'hôte ; il peut manquer.</summary>
    public Action? OuvrirLeSupport { get; init; }

    /// <summary>
    /// L'ouvreur du dossier du jeu, fourni par l'hôte. Rend `true` quand le dossier a été ouvert,
    /// `false` sinon ; il peut manquer.
    /// </summary>
    public Func<Task<bool>>? OuvrirLeDossier { get; init; }

    /// <summary>
    /// Both CanExecute guards read init-only properties, which cannot change after initialization,
    /// so the enabled state never needs to be re-evaluated.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SupportJoignable))]
    public void ContacterLeSupport() => OuvrirLeSupport?.Invoke();

    [RelayCommand(CanExecute = nameof(DossierOuvrable))]
    public async Task OuvrirLeDossierDuJeuAsync()
    {
        // Repeats the CanExecute guard for callers that invoke the method directly instead of
        // through the command.
        if (OuvrirLeDossier is null) return;
        // Both banners are cleared first, so a message from an earlier action is not left beside
        // this outcome.
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        // Rien n'a été ouvert : le bandeau le dit.
        if (!await OuvrirLeDossier.Invoke()) ErrorMessage = Localizer.Translate(StringTable.GetString2069());
    }

    private bool SupportJoignable() => OuvrirLeSupport is not null;
    private bool DossierOuvrable() => OuvrirLeDossier is not null;

    /// <summary>Adresse e-mail du joueur telle que gardée par la session — lecture seule.</summary>
    public string Email => _session.Email ?? Localizer.Translate(StringTable.GetString2160());

    /// <summary>
    /// L'identifiant court du joueur, pour qu'il reconnaisse son compte auprès du support.
    /// Null tant que la session n'en livre pas un (GUID.Empty) — la vue se masque sur ce cas.
    /// </summary>
    public string? IdDeJoueur
        => _session.UserId == Guid.Empty ? null : FormulaireDuSupport.IdentifiantCourt(_session.UserId);

    /// <summary>Vrai quand l'identifiant est connu — la ligne du panneau n'a de sens qu'à ce moment.</summary>
    public bool IdDeJoueurVisible => IdDeJoueur is not null;

    public AccountSettingsViewModel(
        AuthService auth,
        UserSession session,
        RefreshService rafraichissement,
        Action onBack,
        Action onEnrollTotp,
        Action onAccountDeleted)
    {
        _auth = auth;
        _session = session;
        // An absent refresh service fails here at once, rather than at the first command that
        // needs a token.
        _rafraichissement = rafraichissement ?? throw new ArgumentNullException(StringTable.StringSlot925());
        _onBack = onBack;
        _onEnrollTotp = onEnrollTotp;
        _onAccountDeleted = onAccountDeleted;
        // Starts the state read without awaiting it: the constructor returns immediately and the
        // properties fill in when the read completes. The method handles exceptions from the reads
        // itself.
        _ = ChargerEtatDuCompteAsync();
    }

    /// <summary>
    /// Récupère depuis le serveur l'état de la 2E pour que l'affichage dans les réglages
    /// reflète la vérité. Ne fait rien sans jeton d'accès ; en cas d'échec, l'état reste
    /// inconnu et le bandeau d'erreur dit pourquoi.
    /// </summary>
    private async Task ChargerEtatDuCompteAsync()
    {
        // Returns before marking an attempt, so without a session the screen stays in its initial
        // state (unknown, not failed) and no error banner appears.
        if (string.IsNullOrEmpty(_session.AccessToken)) return;
        try
        {
            // JetonAsync may yield an empty string; the service call receives it as it is.
            var jeton = await JetonAsync().ConfigureAwait(true);
            var etat = await _auth.LireEtatDuCompteAsync(jeton).ConfigureAwait(true);
            TwoFactorEnabled = etat.TwoFactorEnabled;
            // The remaining count is kept only when two-factor is on. With two-factor off, the
            // count becomes null and TexteDesCodesDeSecours renders empty. Example: enabled with 3
            // codes left gives the formatted text with 3, and enabled with 0 gives the dedicated
            // zero-codes text.
            CodesDeSecoursRestants = etat.TwoFactorEnabled ? etat.CodesDeSecoursRestants : null;
            // Set before AccountStateUnknown, so the notifications that the generated setter
            // raises for the derived flags already see the attempt recorded.
            _lectureTentee = true;
            AccountStateUnknown = false;
            OnPropertyChanged(StringTable.GetString4191());
            OnPropertyChanged(StringTable.GetString4192());
        }
        catch (Exception exEtat)
        {
            _lectureTentee = true;
            // Decides whether RelectureOfferte shows the retry button: only errors the classifier
            // deems retryable offer it.
            _relectureUtile = ErrorClassifier.IsRetryable(exEtat);
            // AccountStateUnknown is usually already true here, and then the generated setter
            // raises nothing. The explicit notifications that follow are what refresh anything
            // depending on the plain fields just set.
            AccountStateUnknown = true;
            OnPropertyChanged(StringTable.GetString4191());
            OnPropertyChanged(StringTable.GetString4192());
            // The classifier logs the exception and returns the text shown, which is inserted into
            // the translated failure format.
            ErrorMessage = Localizer.TranslateFormat(StringTable.AccountStateReadFailedFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(exEtat, StringTable.GetString4193()) });
        }
    }

    /// <summary>
    /// Relit l'état du compte à la demande ; le clic est ignoré tant qu'une autre opération
    /// est en cours.
    /// </summary>
    [RelayCommand]
    public async Task RelireEtatDuCompteAsync()
    {
        // A click while another operation is busy is dropped, not queued.
        if (IsBusy) return;
        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.ReadingAccountStateMessage());
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        // The load writes its own failures to ErrorMessage, and the finally block clears the busy
        // overlay whatever happens. Without a token, a reread only clears the banners.
        try { await ChargerEtatDuCompteAsync().ConfigureAwait(true); }
        finally { IsBusy = false; BusyMessage = string.Empty; }
    }

    [RelayCommand]
    public void Back() => _onBack();

    [RelayCommand]
    public void EnrollTotp() => _onEnrollTotp();

    // ── RGPD art. 15/20 : export des données du joueur ──
    //
    // Le serveur livre un JSON complet. Le launcher pose le résultat dans le dossier
    // « Mes Documents » du joueur, sous un nom horodaté, et indique le chemin exact dans
    // le bandeau d'information pour que le joueur le trouve sans chercher.

    [RelayCommand]
    public async Task ExportDataAsync()
    {
        // Checked before any busy state is set, so a missing session yields only an error and no
        // overlay.
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ErrorMessage = Localizer.Translate(StringTable.CachedText1166());
            return;
        }

        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.ExportingDataMessage());
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        try
        {
            var jeton = await JetonAsync().ConfigureAwait(true);
            var json = await _auth.ExporterDonneesAsync(jeton).ConfigureAwait(true);

            // The file goes to the user's Documents folder. Its name joins a fixed prefix, the
            // current local time formatted with a table-supplied pattern, and a fixed suffix.
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var nomFichier = StringTable.GetString4196()
                + DateTime.Now.ToString(StringTable.GetString4197())
                + StringTable.CachedText1358();
            var chemin = System.IO.Path.Combine(documents, nomFichier);
            // Creates the file or overwrites an existing one at that path. Disk errors land in the
            // same catch as server errors.
            await System.IO.File.WriteAllTextAsync(chemin, json).ConfigureAwait(true);

            // The full path is reported so the player can find the file.
            InfoMessage = Localizer.TranslateFormat(StringTable.ExportSavedFormat(), new object[] { chemin });
        }
        catch (Exception exExporter)
        {
            ErrorMessage = Localizer.TranslateFormat(StringTable.ExportFailedFormat(),
                new object[] { ErrorClassifier.LogAndGetDisplayMessage(exExporter, StringTable.GetString4198()) });
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    // ── Gestion de la 2E depuis le launcher ──
    //
    // Les commandes ci-dessous régénèrent les codes de secours ou lèvent la 2E directement
    // via le service d'authentification, sans quitter l'onglet Compte.

    /// <summary>Bascule l'affichage de la confirmation de désactivation de 2E.</summary>
    [RelayCommand]
    public void ToggleDisableTotpConfirm()
    {
        // Each toggle flips its own pane and forces the other two closed, so at most one
        // confirmation pane is open at a time.
        ShowDisableTotpConfirm = !ShowDisableTotpConfirm;
        ShowDeleteConfirm = false;
        ShowRegenererLesCodes = false;
        // Wiping the input on every toggle means reopening the pane always starts empty.
        DisableTotpPassword = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>Bascule l'affichage du volet de régénération des codes de secours.</summary>
    [RelayCommand]
    public void ToggleRegenererLesCodes()
    {
        ShowRegenererLesCodes = !ShowRegenererLesCodes;
        ShowDisableTotpConfirm = false;
        ShowDeleteConfirm = false;
        CodePourRegenerer = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Régénère les codes de secours à partir du launcher, avec la session ouverte et un code
    /// à six chiffres. Les codes neufs s'affichent dans le bandeau, à noter : ils ne sont
    /// montrés qu'ici et une fois.
    /// </summary>
    [RelayCommand]
    public async Task RegenererLesCodesAsync()
    {
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ErrorMessage = Localizer.Translate(StringTable.CachedText1166());
            return;
        }
        // Null is tolerated and surrounding spaces are trimmed, then exactly six ASCII digits are
        // required. For example, " 012345 " passes as "012345", while "12345" or "12a456" are
        // rejected before any busy state or server call.
        var code = (CodePourRegenerer ?? string.Empty).Trim();
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            ErrorMessage = Localizer.Translate(StringTable.RecoveryCodeFormatInvalid());
            return;
        }
        // The format check runs before this guard, so a malformed code still gets its error even
        // while another operation is busy.
        if (IsBusy) return;
        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.RegeneratingCodesMessage());
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        try
        {
            var jeton = await JetonAsync().ConfigureAwait(true);
            var resultat = await _auth.RegenererCodesAsync(jeton, code).ConfigureAwait(true);
            // Cleared once the server answers, whether it accepts or refuses; the typed code is
            // kept only when the call throws.
            CodePourRegenerer = string.Empty;
            var lesCodes = resultat.Codes;
            // A null or empty list counts as a refusal, which the server's refusal code explains.
            // The pane stays open for another try.
            if (lesCodes is null || lesCodes.Count == 0)
            {
                // Le refus livre sa cause.
                ErrorMessage = CodesDeSecoursAuLauncher.MessageDuRefus(resultat.CodeDuRefus, false);
                return;
            }
            ShowRegenererLesCodes = false;
            // The remaining count becomes the number of codes just issued: if the server returns
            // ten codes, the text shows ten remaining.
            CodesDeSecoursRestants = lesCodes.Count;
            // The codes are shown only here and only until JaiNoteMesCodes clears them; nothing
            // else in the view model keeps them.
            CodesAffiches = RecoveryCodeFormatter.Join(lesCodes);
            InfoMessage = Localizer.Translate(StringTable.CodesRegeneratedMessage());
        }
        catch (Exception exQuelconque)
        {
            ErrorMessage = ErrorClassifier.LogAndDescribe(exQuelconque, StringTable.GetString4199());
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>« J'ai noté mes codes » : efface le bandeau d'affichage des codes neufs.</summary>
    [RelayCommand]
    public void JaiNoteMesCodes()
    {
        // Clears the success banner too, so the message about new codes does not outlive the codes
        // themselves.
        CodesAffiches = string.Empty;
        InfoMessage = string.Empty;
    }

    /// <summary>
    /// Désactive la 2E depuis le launcher. Le mot de passe du compte est demandé en
    /// confirmation.
    /// </summary>
    [RelayCommand]
    public async Task DisableTotpAsync()
    {
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ErrorMessage = Localizer.Translate(StringTable.CachedText1166());
            return;
        }
        // A blank or whitespace-only password counts as missing, but a password that passes is
        // sent as typed, untrimmed.
        if (string.IsNullOrWhiteSpace(DisableTotpPassword))
        {
            ErrorMessage = Localizer.Translate(StringTable.DisableTotpPasswordRequired());
            return;
        }
        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.DisablingTotpMessage());
        ErrorMessage = string.Empty;
        try
        {
            var jeton = await JetonAsync().ConfigureAwait(true);
            // On success the local state follows the server without a reread: the flag turns off,
            // the count becomes null so the codes text disappears, the pane closes and the
            // password is wiped. On failure all of these keep their values, so the user can
            // correct the password.
            await _auth.DesactiverTotpAsync(jeton, DisableTotpPassword).ConfigureAwait(true);
            TwoFactorEnabled = false;
            CodesDeSecoursRestants = null;
            ShowDisableTotpConfirm = false;
            DisableTotpPassword = string.Empty;
            InfoMessage = Localizer.Translate(StringTable.TotpDisabledMessage());
        }
        catch (Exception exQuelconque)
        {
            // A specific server refusal is shown as a generic translated refusal message; any
            // other error is logged and described by the classifier.
            ErrorMessage = PhraseDUnEchec(exQuelconque, StringTable.GetString4195());
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>Bascule l'affichage du bloc de confirmation de suppression.</summary>
    [RelayCommand]
    public void ToggleDeleteConfirm()
    {
        ShowDeleteConfirm = !ShowDeleteConfirm;
        ShowDisableTotpConfirm = false;
        ShowRegenererLesCodes = false;
        DeletePassword = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Lance la suppression effective. Le mot de passe fait office de confirmation forte.
    /// En cas de succès, on remonte au shell via `onAccountDeleted`.
    /// </summary>
    [RelayCommand]
    public async Task DeleteAccountAsync()
    {
        // Here the password is checked before the session, so an empty password is reported even
        // when there is no token.
        if (string.IsNullOrWhiteSpace(DeletePassword))
        {
            ErrorMessage = Localizer.Translate(StringTable.DeletePasswordRequired());
            return;
        }
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ErrorMessage = Localizer.Translate(StringTable.CachedText1166());
            return;
        }

        // The guard comes after both input checks, so validation errors still appear while another
        // operation is busy.
        if (IsBusy) return;
        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.DeletingAccountMessage());
        ErrorMessage = string.Empty;

        try
        {
            var jeton = await JetonAsync().ConfigureAwait(true);
            await _auth.EffacerLeCompteAsync(jeton, DeletePassword).ConfigureAwait(true);
            // The host callback runs only once the server call has returned without throwing. This
            // screen resets none of its own fields before handing control back.
            _onAccountDeleted();
        }
        catch (Exception exQuelconque)
        {
            // Uses the same failure wording as disabling two-factor, so a refused password reads
            // alike in both places.
            ErrorMessage = PhraseDUnEchec(exQuelconque, StringTable.GetString4194());
        }
        finally
        {
            // Runs after the host callback on success as well, so the busy state is cleared even
            // when the screen is being left.
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    // ── Helpers privés ──

    /// <summary>
    /// Rend un jeton d'accès frais, rafraîchi si besoin, ou une chaîne vide.
    /// </summary>
    private async Task<string> JetonAsync()
        => await _rafraichissement.GetFreshTokenAsync(default).ConfigureAwait(true) ?? string.Empty;

    /// <summary>Ce que voit le joueur quand une action de gestion du compte échoue
    /// (désactivation de 2E, suppression du compte).</summary>
    private static string PhraseDUnEchec(Exception ex, string appel)
        => ErrorClassifier.IsSpecificServerCode(ex)
            ? Localizer.Translate(StringTable.ServerRefusalMessage())
            : ErrorClassifier.LogAndDescribe(ex, appel);
}
