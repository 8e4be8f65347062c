/*
 * Backs the account-creation form, holding the email, password, confirmation and terms flag that
 * the form binds to. RegisterAsync checks the input, sets the shared busy and error state, calls
 * AuthService.RegisterAsync, and then hands the email and a pending-verification flag to the
 * owner's callback. Editing either password field re-evaluates the register command and the
 * mismatch hint. Going back to login and contacting support only invoke the delegates supplied by
 * the owner.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Auth;
using Launcher;
using Localization;
using Resources;

namespace RennoNo.ViewModels;

/// <summary>
/// Création d'un compte depuis la fenêtre d'authentification.
/// </summary>
public partial class RegisterViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly Action _onBackToLogin;
    private readonly Action<string, bool> _onRegistered;

    [ObservableProperty]
    private string _email = string.Empty;

    /// <summary>
    /// Each edit re-queries RegisterCommand's CanExecute (LesDeuxChampsConcordent), so the button
    /// stays disabled while the two fields differ.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    [NotifyPropertyChangedFor(nameof(ConfirmationFausse), nameof(AideDeLaConfirmation))]
    private string _password = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    [NotifyPropertyChangedFor(nameof(ConfirmationFausse), nameof(AideDeLaConfirmation))]
    private string _confirmationDuMotDePasse = string.Empty;

    [ObservableProperty]
    private bool _termsAccepted;

    public RegisterViewModel(AuthService auth, Action onBackToLogin, Action<string, bool> onRegistered)
    {
        _auth = auth;
        _onBackToLogin = onBackToLogin;
        _onRegistered = onRegistered;
    }

    /// <summary>
    /// Vrai seulement quand l'utilisateur a commencé à retaper la
    /// confirmation et qu'elle ne correspond pas encore. On ne signale pas
    /// l'évidence (un champ vide) : l'erreur ne sert qu'à lever un doute.
    /// </summary>
    public bool ConfirmationFausse =>
        ConfirmationDuMotDePasse.Length > 0 && !LesDeuxChampsConcordent;

    /// <summary>
    /// Empty while there is no mismatch, so the hint only appears after the user has started typing
    /// the confirmation.
    /// </summary>
    public string AideDeLaConfirmation =>
        ConfirmationFausse ? Localizer.Translate(StringTable.ConfirmationMismatch()) : string.Empty;

    /// <summary>
    /// The comparison is ordinal, so case and every character count. Two empty fields match, which
    /// leaves the command enabled on a blank form; the empty-field check in RegisterAsync then
    /// catches it.
    /// </summary>
    private bool LesDeuxChampsConcordent =>
        string.Equals(Password, ConfirmationDuMotDePasse, StringComparison.Ordinal);

    [RelayCommand]
    public void BackToLogin() => _onBackToLogin();

    /// <summary>
    /// Set only at initialization. When it is null, ContacterLeSupport does nothing.
    /// </summary>
    public Action? OuvrirLeSupport
    {
        get;
        init;
    }

    [RelayCommand]
    public void ContacterLeSupport() => OuvrirLeSupport?.Invoke();

    [RelayCommand(CanExecute = nameof(LesDeuxChampsConcordent))]
    public async Task RegisterAsync()
    {
        // The checks run in a fixed order: terms, then empty fields, then mismatch. The first
        // failure sets ErrorMessage and returns before IsBusy is touched.
        if (!TermsAccepted)
        {
            ErrorMessage = Localizer.Translate(StringTable.TermsRequired());
            return;
        }

        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Localizer.Translate(StringTable.FieldsRequired());
            return;
        }

        if (!LesDeuxChampsConcordent)
        {
            ErrorMessage = Localizer.Translate(StringTable.ConfirmationMismatch());
            return;
        }

        // A call that arrives while a request is already running stops here, after validation,
        // without changing the error shown.
        if (IsBusy)
            return;

        IsBusy = true;
        BusyMessage = Localizer.Translate(StringTable.RegisteringMessage());
        ErrorMessage = string.Empty;

        try
        {
            var result = await _auth.RegisterAsync(Email, Password);

            // Le compte peut exister sans être encore vérifié : on le
            // signale à la fenêtre de connexion.
            bool enAttenteDeVerification = string.Equals(
                result.Status,
                StringTable.GetString4217(),
                StringComparison.OrdinalIgnoreCase);

            // The callback runs inside the try block, so an exception it throws is also reported
            // through ErrorMessage.
            _onRegistered(Email, enAttenteDeVerification);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, StringTable.GetString4218());
        }
        finally
        {
            // Runs on both success and failure, so the form never stays stuck in its busy state.
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }
}
