using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RennoNo.Controls;
using RennoNo.ViewModels;
using System.ComponentModel;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Code-behind de la carte de compte : découpe des codes de secours en
/// deux moitiés, et placement du curseur sur le champ ou le bouton
/// concerné quand une saisie s'ouvre ou se referme.
/// </summary>
public partial class AccountSettingsView : UserControl
{
    // Écoute du modèle, pour placer le curseur à chaque saisie ouverte
    // ou refermée.
    private AccountSettingsViewModel? _modele;

    public AccountSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Remet la moitié d'une grille de codes : première moitié (lignes
    /// d'avant le milieu) ou seconde (lignes suivantes). Quand le nombre
    /// de lignes est impair, la ligne du milieu va à la première moitié.
    /// </summary>
    public static string MoitieDesCodes(string? texte, bool premiere)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return string.Empty;
        }
        var lignes = texte
            .Split('\n')
            .Select(ligne => ligne.TrimEnd('\r'))
            .ToArray();
        var premiereMoitie = (lignes.Length + 1) / 2;
        return string.Join(
            Environment.NewLine,
            premiere ? lignes[..premiereMoitie] : lignes[premiereMoitie..]);
    }

    /// <inheritdoc cref="AccountSettingsView.MoitieDesCodes" />
    public static FuncValueConverter<string?, string> PremiereMoitieDesCodes { get; } =
        new(texte => MoitieDesCodes(texte, premiere: true));

    /// <summary>
    /// La seconde moitié des codes.
    /// </summary>
    public static FuncValueConverter<string?, string> SecondeMoitieDesCodes { get; } =
        new(texte => MoitieDesCodes(texte, premiere: false));

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (_modele is not null)
        {
            _modele.PropertyChanged -= AuChangementDuModele;
        }
        _modele = DataContext as AccountSettingsViewModel;
        if (_modele is not null)
        {
            _modele.PropertyChanged += AuChangementDuModele;
        }
        base.OnDataContextChanged(e);
    }

    private void AuChangementDuModele(object? sender, PropertyChangedEventArgs e)
    {
        var modele = _modele;
        if (modele is null)
        {
            return;
        }
        // Choix du champ qui attend le curseur selon la saisie ouverte ;
        // le contrôle n'est cherché qu'au moment du placement, une fois
        // l'affichage mis à jour.
        Func<Control?>? cible = e.PropertyName switch
        {
            nameof(AccountSettingsViewModel.ShowDisableTotpConfirm)
                => () => modele.ShowDisableTotpConfirm ? ChampDeLaDesactivation : BoutonDesactiver,
            nameof(AccountSettingsViewModel.ShowRegenererLesCodes)
                => () => modele.ShowRegenererLesCodes
                    ? CasesDesCodes.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()
                    : BoutonNouveauxCodes,
            nameof(AccountSettingsViewModel.AfficheLesCodes)
                => () => modele.AfficheLesCodes ? BoutonCodesNotes : BoutonNouveauxCodes,
            nameof(AccountSettingsViewModel.ShowDeleteConfirm)
                => () => modele.ShowDeleteConfirm ? ChampDeLaSuppression : BoutonSupprimer,
            _ => null,
        };
        if (cible is not null)
        {
            Dispatcher.UIThread.Post(
                () => cible()?.Focus(NavigationMethod.Tab, KeyModifiers.None),
                DispatcherPriority.Loaded);
        }
    }
}
