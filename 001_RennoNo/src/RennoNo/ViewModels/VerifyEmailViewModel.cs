/*
 * Runs the email verification screen. It shows a notice that a code was sent to the given address,
 * sends the trimmed code to the auth service, and passes the address to the verified callback on
 * success; going back to login and the optional support action are delegates supplied by the
 * caller.
 */
using Auth;
using Launcher;
using Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace RennoNo.ViewModels;

public partial class VerifyEmailViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly Action _onBackToLogin;
    private readonly Action<string> _onVerified;

    [ObservableProperty] private string _email;
    [ObservableProperty] private string _code = string.Empty;

    public VerifyEmailViewModel(AuthService auth, string email,
        Action onBackToLogin, Action<string> onVerified)
    {
        _auth = auth;
        _email = email;
        _onBackToLogin = onBackToLogin;
        _onVerified = onVerified;

        InfoMessage = Localizer.TranslateFormat("EmailVerificationCodeSent", new object[] { email });
    }

    [RelayCommand]
    public void BackToLogin() => _onBackToLogin();

    /// <summary>Ouvre le support, facultatif.</summary>
    public Action? OuvrirLeSupport { get; init; }

    [RelayCommand]
    public void ContacterLeSupport() => OuvrirLeSupport?.Invoke();

    [RelayCommand]
    public async Task VerifyAsync()
    {
        // This check runs before the busy guard, so an empty or blank code shows an error even
        // while a verification is in progress.
        if (string.IsNullOrWhiteSpace(Code))
        {
            ErrorMessage = Localizer.Translate("VerifyEmailErrorCodeRequired");
            return;
        }

        // Stops a second tap from sending a parallel request while one is still running.
        if (IsBusy) return;
        IsBusy = true;
        BusyMessage = Localizer.Translate("BusyVerifyingEmail");
        ErrorMessage = string.Empty;

        try
        {
            await _auth.VerifyEmailAsync(Code.Trim());
            // Reached only if VerifyEmailAsync does not throw, and it passes the current Email
            // value.
            _onVerified(Email);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, "VerifyEmailErrorGeneric");
        }
        finally
        {
            // The busy state is reset after both success and failure, including after the verified
            // callback has run.
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }
}
