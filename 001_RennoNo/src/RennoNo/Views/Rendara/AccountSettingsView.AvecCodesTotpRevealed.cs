/*
 * Moves keyboard focus in the account settings view as its view model opens and closes panels. The
 * view follows the events of its current DataContext and maps each watched property to a target
 * control. It posts the focus change to the UI dispatcher at Loaded priority, and the target is
 * chosen when the post runs, not when the event fires.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RennoNo.ViewModels;

namespace RennoNo.Views.Rendara;

public partial class AccountSettingsView : UserControl
{
    private AccountSettingsViewModel? _modeleAbonne;

    public AccountSettingsView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Handlers are removed from the previous model first, so a replaced model no longer moves
        // focus in this view.
        if (_modeleAbonne != null)
        {
            _modeleAbonne.CodesTotpRevealed -= SurCodesReveles;
            _modeleAbonne.PropertyChanged -= SurProprieteChangee;
            _modeleAbonne = null;
        }

        if (DataContext is AccountSettingsViewModel modele)
        {
            _modeleAbonne = modele;
            modele.CodesTotpRevealed += SurCodesReveles;
            modele.PropertyChanged += SurProprieteChangee;
        }
    }

    private void SurCodesReveles(object? sender, EventArgs e)
    {
        // Revealing codes focuses the same target as a change of AfficheLesCodes.
        Dispatcher.UIThread.Post(
            () => PlacerLeFocus(nameof(AccountSettingsViewModel.AfficheLesCodes)),
            DispatcherPriority.Loaded);
    }

    private void SurProprieteChangee(object? sender, System.ComponentModel.PropertyChangedEventArgs argsProp)
    {
        switch (argsProp.PropertyName)
        {
            // Only these four properties move focus; any other change is ignored.
            case nameof(AccountSettingsViewModel.ShowDisableTotpConfirm):
            case nameof(AccountSettingsViewModel.ShowRegenererLesCodes):
            case nameof(AccountSettingsViewModel.AfficheLesCodes):
            case nameof(AccountSettingsViewModel.ShowDeleteConfirm):
                PlacerLeFocus(argsProp.PropertyName);
                break;
        }
    }

    private void PlacerLeFocus(string? propriete)
    {
        if (DataContext is not AccountSettingsViewModel modele) return;

        // Chaque propriété a sa cible : le champ de la zone ouverte,
        // sinon le bouton qui l'ouvre.
        Func<Control?> cible;

        // Each target reads its flag when the post runs. For example, ShowDeleteConfirm true gives
        // ChampDeLaSuppression, and false returns focus to BoutonSupprimer.
        switch (propriete)
        {
            case nameof(AccountSettingsViewModel.ShowDisableTotpConfirm):
                cible = () => modele.ShowDisableTotpConfirm
                    ? ChampDeLaDesactivation
                    : BoutonDesactiver;
                break;
            // If there is no TextBox under CasesDesCodes yet, the target is null and focus stays
            // where it is.
            case nameof(AccountSettingsViewModel.ShowRegenererLesCodes):
                // Premier TextBox des codes après reset
                cible = () => modele.ShowRegenererLesCodes
                    ? CasesDesCodes
                        .GetVisualDescendants()
                        .OfType<TextBox>()
                        .FirstOrDefault()
                    : BoutonNouveauxCodes;
                break;
            case nameof(AccountSettingsViewModel.AfficheLesCodes):
                // Code lecture pure : focus sur « Je les ai notés »
                cible = () => modele.AfficheLesCodes
                    ? BoutonCodesNotes
                    : BoutonNouveauxCodes;
                break;
            case nameof(AccountSettingsViewModel.ShowDeleteConfirm):
                cible = () => modele.ShowDeleteConfirm
                    ? ChampDeLaSuppression
                    : BoutonSupprimer;
                break;
            default:
                return;
        }

        // Loaded priority lets the panel shown or hidden by the change be laid out before focus
        // lands; a target that is not an InputElement is skipped.
        Dispatcher.UIThread.Post(
            () => (cible() as InputElement)?.Focus(NavigationMethod.Tab),
            DispatcherPriority.Loaded);
    }
}
