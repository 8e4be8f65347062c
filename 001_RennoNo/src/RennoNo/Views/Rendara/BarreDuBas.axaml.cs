using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RennoNo.Controls;
using RennoNo.ViewModels;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Barre du bas commune, placée sous toutes les pièces de la vue.
/// </summary>
public partial class BarreDuBas : UserControl
{
    /// <summary>
    /// Construit la barre sans logique supplémentaire.
    /// </summary>
    public BarreDuBas()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reconnaît la place occupée par l'écran courant.
    /// </summary>
    /// <param name="ecran">L'écran courant.</param>
    /// <returns>Sa place dans la hiérarchie, ou <see cref="PlaceDeLEcran.Inconnu"/>.</returns>
    public static PlaceDeLEcran Placer(object? ecran) => ecran switch
    {
        null => PlaceDeLEcran.Demarrage,
        LoginViewModel => PlaceDeLEcran.Connexion,
        RegisterViewModel
            or ForgotPasswordViewModel
            or VerifyEmailViewModel
            or EcranDuSupportViewModel => PlaceDeLEcran.AvantLaConnexion,
        TextesAAccepterViewModel => PlaceDeLEcran.AvantLaSession,
        AccordDeTestViewModel => PlaceDeLEcran.AccordDeTest,
        DashboardViewModel => PlaceDeLEcran.TableauDeBord,
        AccountSettingsViewModel or TotpEnrollViewModel => PlaceDeLEcran.Connecte,
        _ => PlaceDeLEcran.Inconnu,
    };

    /// <summary>
    /// Dit ce que la ligne du bas doit afficher pour cet écran.
    /// </summary>
    /// <param name="ecran">L'écran courant.</param>
    /// <param name="message">Le message propre à l'écran, ou vide.</param>
    /// <param name="connecteParUnCodeDeSecours">Vrai en connexion par un code de secours.</param>
    /// <returns>Ce que la barre montre.</returns>
    public static LigneDeLaSession LigneDe(
        object? ecran, string? message, bool connecteParUnCodeDeSecours) => Placer(ecran) switch
        {
            PlaceDeLEcran.Connexion when connecteParUnCodeDeSecours => LigneDeLaSession.Aucune,
            PlaceDeLEcran.Connexion => string.IsNullOrEmpty(message)
                ? LigneDeLaSession.NonConnecte
                : LigneDeLaSession.LeMessageDeLEcran,
            PlaceDeLEcran.AvantLaConnexion => LigneDeLaSession.NonConnecte,
            PlaceDeLEcran.AccordDeTest or PlaceDeLEcran.TableauDeBord =>
                string.IsNullOrEmpty(message)
                    ? LigneDeLaSession.Connecte
                    : LigneDeLaSession.LeMessageDeLEcran,
            PlaceDeLEcran.Connecte => LigneDeLaSession.Connecte,
            _ => LigneDeLaSession.Aucune,
        };
}
