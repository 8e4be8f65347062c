/*
 * The sign-in screen. Step one takes the email and password; an account with two-factor sign-in then
 * asks for its six-digit TOTP code, or, switched over, for one of its recovery codes. A sign-in by
 * recovery code stops on a notice of the codes left until "continue". The emblem in the middle of the
 * window runs whichever of these steps is showing. A successful sign-in fills the session, keeps the
 * refresh token and the email, then hands over to the host; an account whose email is not verified yet
 * goes to the verification screen.
 */
using System.Net;
using System.Windows.Input;
using Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher;
using Launcher.Core;
using Localization;
using RennoNo.Effets;

namespace RennoNo.ViewModels;

public partial class LoginViewModel : ViewModelBase, IActionDeLEmbleme
{
    private readonly AuthService _auth;
    private readonly LastEmailStore _magasin;
    private readonly UserSession _session;
    private readonly Action _onSuccess;
    private readonly Action _onForgotPassword;
    private readonly Action _onRegister;
    private readonly Action<string> _onAccountNotActive;

    [ObservableProperty] private string _email;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _totpCode = string.Empty;
    [ObservableProperty] private string _codeDeSecours = string.Empty;

    /// <summary>Les identifiants ont été refusés : les deux champs se marquent.</summary>
    [ObservableProperty] private bool _identifiantsEnErreur;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EtapeDesIdentifiants), nameof(CommandeDeLEmbleme), nameof(LibelleDeLEmbleme))]
    private bool _requiresTotpCode;

    [ObservableProperty] private bool _utiliseUnCodeDeSecours;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EtapeDesIdentifiants), nameof(CommandeDeLEmbleme), nameof(LibelleDeLEmbleme))]
    private bool _connecteParUnCodeDeSecours;

    public LoginViewModel(AuthService auth, LastEmailStore magasin, UserSession session,
        Action onSuccess, Action onForgotPassword, Action onRegister, Action<string> onAccountNotActive)
    {
        _auth = auth;
        _magasin = magasin;
        _session = session;
        _onSuccess = onSuccess;
        _onForgotPassword = onForgotPassword;
        _onRegister = onRegister;
        _onAccountNotActive = onAccountNotActive;
        _email = magasin.ReadLastEmail() ?? string.Empty;
    }

    /// <summary>Première étape : courriel et mot de passe.</summary>
    public bool EtapeDesIdentifiants => !RequiresTotpCode && !ConnecteParUnCodeDeSecours;

    /// <summary>Ouvre le support, facultatif.</summary>
    public Action? OuvrirLeSupport { get; init; }

    [RelayCommand]
    public void ContacterLeSupport() => OuvrirLeSupport?.Invoke();

    [RelayCommand]
    public void ForgotPassword() => _onForgotPassword();

    [RelayCommand]
    public void GoToRegister() => _onRegister();

    [RelayCommand]
    public async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = Localizer.Translate("LoginErrorFieldsRequired");
            return;
        }

        await SeConnecterAsync(null, null).ConfigureAwait(true);
    }

    /// <summary>Second facteur : le code TOTP, ou un code de secours.</summary>
    [RelayCommand]
    public async Task SubmitTotpCodeAsync()
    {
        if (UtiliseUnCodeDeSecours)
        {
            if (!CodesDeSecoursAuLauncher.EstUnCodePlausible(CodeDeSecours))
            {
                ErrorMessage = Localizer.Translate("launcher.codes.format");
                return;
            }
            await SeConnecterAsync(null, CodeDeSecours).ConfigureAwait(true);
            return;
        }

        string code = TotpCode.Trim();
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            ErrorMessage = Localizer.Translate("RecoveryTotpErrorRequired");
            return;
        }
        await SeConnecterAsync(code, null).ConfigureAwait(true);
    }

    [RelayCommand]
    public void BasculerLeCodeDeSecours()
    {
        UtiliseUnCodeDeSecours = !UtiliseUnCodeDeSecours;
        TotpCode = string.Empty;
        CodeDeSecours = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>Renonce au second facteur : retour aux identifiants.</summary>
    [RelayCommand]
    public void CancelTotp()
    {
        RequiresTotpCode = false;
        UtiliseUnCodeDeSecours = false;
        TotpCode = string.Empty;
        CodeDeSecours = string.Empty;
        Password = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>Après l'avis des codes restants, on entre.</summary>
    [RelayCommand]
    public void ContinuerApresLeCodeDeSecours()
    {
        ConnecteParUnCodeDeSecours = false;
        InfoMessage = string.Empty;
        _onSuccess();
    }

    private async Task SeConnecterAsync(string? totp, string? codeDeSecours)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        BusyMessage = Localizer.Translate("BusyLoggingIn");
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
        IdentifiantsEnErreur = false;
        try
        {
            AuthResponse reponse = await _auth.LoginAsync(Email, Password, totp, codeDeSecours).ConfigureAwait(true);
            if (reponse.TotpRequired)
            {
                RequiresTotpCode = true;
                return;
            }

            _session.StoreTokens(reponse.AccessToken, reponse.RefreshToken, reponse.ExpiresInSeconds, reponse.Email);
            _magasin.TryWriteToken(reponse.RefreshToken);
            _magasin.WriteLastEmail(Email);
            Password = string.Empty;
            TotpCode = string.Empty;
            RequiresTotpCode = false;

            if (codeDeSecours is not null)
            {
                CodeDeSecours = string.Empty;
                UtiliseUnCodeDeSecours = false;
                ConnecteParUnCodeDeSecours = true;
                InfoMessage = CodesDeSecoursAuLauncher.AvisApresUnCode(reponse.CodesDeSecoursRestants ?? 0);
                return;
            }

            _onSuccess();
        }
        catch (ApiException refus) when (refus.StatusCode == HttpStatusCode.Forbidden)
        {
            // Le compte attend la vérification de son courriel.
            _onAccountNotActive(Email.Trim());
        }
        catch (ApiException refus) when (refus.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (RequiresTotpCode)
            {
                ErrorMessage = CodesDeSecoursAuLauncher.MessageDuRefus(refus.Code ?? string.Empty, codeDeSecours is not null);
            }
            else
            {
                IdentifiantsEnErreur = true;
                ErrorMessage = Localizer.Translate("LoginErrorInvalidCredentials");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, "LoginErrorGeneric");
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    protected override void AuChangementDOccupation()
    {
        OnPropertyChanged(nameof(EmblemeEteint));
        OnPropertyChanged(nameof(EmblemeActif));
    }

    public string LibelleDeLEmbleme => Localizer.Translate(ConnecteParUnCodeDeSecours
        ? "LoginContinue"
        : RequiresTotpCode ? "LoginSubmitCode" : "LoginSubmit");

    public GabaritDuMot GabaritDeLEmbleme => GabaritDuMot.Connexion;

    public double ProgressionDeLEmbleme => -1d;

    public bool EmblemeEteint => IsBusy;

    public bool EmblemeActif => !IsBusy;

    public bool EmblemeParDefaut => true;

    public ICommand CommandeDeLEmbleme => ConnecteParUnCodeDeSecours
        ? ContinuerApresLeCodeDeSecoursCommand
        : RequiresTotpCode ? SubmitTotpCodeCommand : LoginCommand;
}
