using Avalonia.Media.Imaging;
using Auth;
using Launcher;
using Launcher.Core;
using Localization;
using RennoNo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RennoNo.ViewModels;

public partial class TotpEnrollViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly UserSession _session;
    private readonly RefreshService _rafraichissement;
    private readonly Action _onSuccess;
    private readonly Action _onCancel;

    /// <summary>
    /// Nature du dernier echec de chargement du QR, null s'il n'y en a pas.
    /// ErrorMessage reste la source unique du message affiche, la nature
    /// sert uniquement a decider si reessayer a du sens.
    /// </summary>
    private NatureDeLEchec? _echec;

    /// <summary>
    /// True quand un nouvel essai peut changer l'issue du dernier echec.
    /// </summary>
    private bool _reessaiUtile;

    [ObservableProperty] private bool _enrolledOnServer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SecretSansQr))]
    private Bitmap? _qrCode;

    public bool AfficheLesCodes => !string.IsNullOrEmpty(CodesDeSecours);

    /// <summary>
    /// Vrai seulement quand l'enrolement attend la saisie d'un code.
    /// </summary>
    public bool EnrolementEnAttente =>
        !string.IsNullOrEmpty(ProvisioningUri) && !AfficheLesCodes;

    /// <summary>Vrai quand un code peut etre confirme.</summary>
    public bool PeutConfirmer => EnrolementEnAttente && !IsBusy;

    /// <summary>Vrai apres un echec du chargement de l'enrolement.</summary>
    public bool EnrolementEchoue => _echec is not null;

    /// <summary>
    /// Offert seulement apres un echec de chargement qui en vaut la peine.
    /// </summary>
    public bool ReessayerOffert => EnrolementEchoue && _reessaiUtile;

    /// <summary>CanExecute de la commande de nouvel essai.</summary>
    public bool PeutReessayer => ReessayerOffert && !IsBusy;

    /// <summary>
    /// Panneau de repli pour lire le secret a la main, affiche tant que le
    /// QR manque.
    /// </summary>
    public bool SecretSansQr => EnrolementEnAttente && QrCode == null;

    /// <summary>
    /// Phrase du bandeau quand le QR n'a pas pu se charger. Le texte vient
    /// de <see cref="NatureDeLEchec"/> quand on le connait, sinon tombe sur
    /// l'echec inconnu, et reste vide sans echec.
    /// </summary>
    public string EchecDuQr => _echec switch
    {
        null => string.Empty,
        NatureDeLEchec.HorsLigne => Localizer.Translate("VerifyEmailErrorOffline"),
        NatureDeLEchec.ServeurInjoignable => Localizer.Translate("VerifyEmailErrorServer"),
        NatureDeLEchec.ServeurIndisponible => Localizer.Translate("VerifyEmailErrorServerDown"),
        NatureDeLEchec.DelaiDepasse => Localizer.Translate("VerifyEmailErrorTimeout"),
        _ => Localizer.Translate("TotpEnrollErrorGeneric"),
    };

    protected override void AuChangementDOccupation()
    {
        OnPropertyChanged(nameof(PeutConfirmer));
        OnPropertyChanged(nameof(PeutReessayer));
        ReessayerCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(EnrolementEnAttente), nameof(PeutConfirmer), nameof(SecretSansQr))]
    private string _provisioningUri = string.Empty;

    [ObservableProperty] private string _manualSecret = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AfficheLesCodes), nameof(EnrolementEnAttente), nameof(PeutConfirmer))] 
    private string _codesDeSecours = string.Empty;

    public TotpEnrollViewModel(AuthService auth, UserSession session,
        RefreshService rafraichissement, Action onSuccess, Action onCancel)
    {
        _auth = auth;
        _session = session;
        _rafraichissement = rafraichissement
            ?? throw new ArgumentNullException(nameof(rafraichissement));
        _onSuccess = onSuccess;
        _onCancel = onCancel;
        _ = StartEnrollmentAsync();
    }

    /// <summary>
    /// Relance l'enrolement, utile quand le serveur n'a pas repondu la
    /// premiere fois.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PeutReessayer))]
    public Task ReessayerAsync() => StartEnrollmentAsync();

    private async Task StartEnrollmentAsync()
    {
        if (IsBusy)
            return;

        ErrorMessage = string.Empty;
        PoserLEchec(null, reessaiUtile: false);

        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            PoserLEchec(NatureDeLEchec.SessionExpiree, reessaiUtile: false);
            ErrorMessage = Localizer.Translate("TotpEnrollErrorNotConnected");
            return;
        }

        IsBusy = true;
        BusyMessage = Localizer.Translate("BusyEnrollingTotp");
        try
        {
            var enrollment = await _auth.EnrollTotpAsync(await JetonAsync());

            ManualSecret = ExtractSecret(enrollment.ProvisioningUri);
            QrCode = DessinerLeQr(enrollment.ProvisioningUri);

            // URI en dernier pour ne basculer ecrans qu'avec les deux
            // champs deja portes, evite l'espace vide entre les deux.
            ProvisioningUri = enrollment.ProvisioningUri;
        }
        catch (Exception ex)
        {
            PoserLEchec(ErrorClassifier.ClassifyException(ex), ErrorClassifier.IsRetryable(ex));
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, "TotpEnrollErrorGeneric");
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>
    /// Genere l'image du QR en memoire. null si le dessin echoue, le
    /// secret manuel du bandeau reste alors l'unique moyen d'enrolement.
    /// </summary>
    private static Bitmap? DessinerLeQr(string uri)
    {
        try
        {
            var png = QrCodeGenerator.Png(uri);
            if (png == null)
                return null;

            using var stream = new MemoryStream(png);
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            // null suffit, le secret manuel reste l'unique moyen
            // d'enrolement. On garde la trace quand meme.
            InstallationLogger.LogTrace(ex);
            return null;
        }
    }

    private void PoserLEchec(NatureDeLEchec? echec, bool reessaiUtile)
    {
        _echec = echec;
        _reessaiUtile = reessaiUtile;
        OnPropertyChanged(nameof(EchecDuQr));
        OnPropertyChanged(nameof(EnrolementEchoue));
        OnPropertyChanged(nameof(SecretSansQr));
        OnPropertyChanged(nameof(ReessayerOffert));
        OnPropertyChanged(nameof(PeutReessayer));
        ReessayerCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    public async Task ConfirmAsync()
    {
        if (string.IsNullOrWhiteSpace(Code) || Code.Length != 6)
        {
            ErrorMessage = Localizer.Translate("RecoveryTotpErrorRequired");
            return;
        }

        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ErrorMessage = Localizer.Translate("TotpEnrollErrorSessionLost");
            return;
        }

        IsBusy = true;
        BusyMessage = Localizer.Translate("BusyConfirmingTotp");
        ErrorMessage = string.Empty;
        try
        {
            var issue = await _auth.ConfirmTotpAsync(await JetonAsync(), Code.Trim());
            if (issue.Codes == null)
            {
                ErrorMessage = MessageDuRefus(issue);
                return;
            }

            EnrolledOnServer = true;
            Code = string.Empty;

            // Seul cas sans etape suivante, le panneau de codes n'a aucun
            // sens s'il ne contient rien.
            if (issue.Codes.Count == 0)
            {
                _onSuccess();
                return;
            }
            CodesDeSecours = RecoveryCodeFormatter.Join(issue.Codes);
            InfoMessage = Localizer.Translate("TotpRecoveryReadAndConfirm");
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorClassifier.LogAndDescribe(ex, "RecoveryTotpErrorGeneric");
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    [RelayCommand]
    public void Cancel() => _onCancel();

    /// <summary>
    /// Phrase affichee quand la confirmation est refusee.
    /// </summary>
    private static string MessageDuRefus(VerificationResult issue)
        => CodesDeSecoursAuLauncher.MessageDuRefus(issue.CodeDuRefus, false);

    [RelayCommand]
    public void JaiNoteMesCodes()
    {
        CodesDeSecours = string.Empty;
        InfoMessage = string.Empty;
        _onSuccess();
    }

    /// <summary>
    /// Jeton pour l'appel en cours, rafraichi au besoin.
    /// </summary>
    private async Task<string> JetonAsync() =>
        await _rafraichissement.GetAccessTokenAsync() ?? string.Empty;

    /// <summary>
    /// Extrait le secret base32 d'un URI otpauth, affiche comme une chaine
    /// copiable brute pour les authenticators qui ne lisent pas de QR.
    /// </summary>
    private static string ExtractSecret(string otpauthUri)
    {
        const string marker = "?secret=";
        var idx = otpauthUri.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return string.Empty;

        var ampIdx = otpauthUri.IndexOf('&', idx);
        return ampIdx >= 0
            ? otpauthUri[(idx + marker.Length)..ampIdx]
            : otpauthUri[(idx + marker.Length)..];
    }
}
