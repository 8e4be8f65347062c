/*
 * Password reset in two steps: the email asks the server for a reset token (sent by mail), then the
 * token and the new password (typed twice) confirm the reset and send the user back to login.
 */
using Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher;
using Localization;

namespace RennoNo.ViewModels;

public partial class ForgotPasswordViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly Action _onBackToLogin;
    private readonly Action<string> _onSuccess;

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _token = string.Empty;
    /// <summary>
    /// This is set only after a reset request succeeds, and nothing here sets it back to false.
    /// </summary>
    [ObservableProperty] private bool _tokenSent;

    /// <summary>
    /// Each password field notifies both derived properties, so the mismatch flag and its help text
    /// refresh whichever field is edited.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmationFausse), nameof(AideDeLaConfirmation))]
    private string _newPassword = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmationFausse), nameof(AideDeLaConfirmation))]
    private string _confirmationDuNouveauMotDePasse = string.Empty;

    public ForgotPasswordViewModel(AuthService auth, Action onBackToLogin, Action<string> onSuccess)
    {
        _auth = auth;
        _onBackToLogin = onBackToLogin;
        _onSuccess = onSuccess;
    }

    /// <summary>La confirmation, commencée, ne concorde pas encore.</summary>
    public bool ConfirmationFausse =>
        ConfirmationDuNouveauMotDePasse.Length > 0 && !string.Equals(NewPassword, ConfirmationDuNouveauMotDePasse, StringComparison.Ordinal);

    /// <summary>
    /// Gives empty text while the confirmation matches or has not been started.
    /// </summary>
    public string AideDeLaConfirmation =>
        ConfirmationFausse ? Localizer.Translate("ForgotPasswordConfirmationMismatch") : string.Empty;

    /// <summary>
    /// Set only at construction; when it is null, ContacterLeSupport does nothing.
    /// </summary>
    public Action? OuvrirLeSupport { get; init; }

    [RelayCommand]
    public void ContacterLeSupport() => OuvrirLeSupport?.Invoke();

    [RelayCommand]
    public void BackToLogin() => _onBackToLogin();

    [RelayCommand]
    public async Task RequestResetAsync()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = Localizer.Translate("ForgotPasswordEmailRequired");
            return;
        }

        await OccuperAsync("BusyRequestingReset", "ForgotPasswordErrorGeneric", async () =>
        {
            await _auth.RequestPasswordResetAsync(Email).ConfigureAwait(true);
            TokenSent = true;
            // The message shows the trimmed email, while the request received Email exactly as
            // typed.
            InfoMessage = Localizer.TranslateFormat("ForgotPasswordTokenSent", new object[] { Email.Trim() });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task ConfirmResetAsync()
    {
        // The token must contain a non-blank character, but the password only needs to be
        // non-empty, so a password of spaces passes this check.
        if (string.IsNullOrWhiteSpace(Token) || string.IsNullOrEmpty(NewPassword))
        {
            ErrorMessage = Localizer.Translate("ForgotPasswordFieldsRequired");
            return;
        }
        // The length check is needed because ConfirmationFausse is false for an empty
        // confirmation. For example, NewPassword "abc" with confirmation "" gives
        // ConfirmationFausse false, yet the length of 0 rejects it here.
        if (ConfirmationFausse || ConfirmationDuNouveauMotDePasse.Length == 0)
        {
            ErrorMessage = Localizer.Translate("ForgotPasswordConfirmationMismatch");
            return;
        }

        await OccuperAsync("BusyResettingPassword", "ForgotPasswordErrorGeneric", async () =>
        {
            await _auth.ConfirmPasswordResetAsync(Token, NewPassword).ConfigureAwait(true);
            // Runs only if the confirm call returned normally; a thrown exception goes to
            // OccuperAsync's catch instead.
            _onSuccess(Localizer.Translate("ForgotPasswordSuccess"));
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Shared wrapper for both requests. It ignores re-entry, clears old messages, runs the call,
    /// turns any exception into ErrorMessage using the context key, and always clears the busy
    /// state.
    /// </summary>
    private async Task OccuperAsync(string occupation, string contexte, Func<Task> appel)
    {
        // A second click while a request is running is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        BusyMessage = Localizer.Translate(occupation);
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        try
        {
            await appel().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Catching every exception keeps the command from faulting; contexte selects the
            // fallback text that ErrorClassifier uses.
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, contexte);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }
}
