/*
 * Merges the busy, error and info messages into one status line, Message, with a tone, Ton. The
 * priority is busy first, then error, then info. Any change to one of those messages or to IsBusy
 * recomputes the line through the generated change hooks. Retraduire resolves every visible phrase
 * again for the current language and then tells bindings to reread all properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RennoNo.ViewModels;

/// <summary>
/// Base commune de tous les ViewModels du launcher. Factorise :
/// - le tiroir message/erreur/info + indicateur d'occupation pilotant le bandeau de contexte ;
/// - le relevé de ton du statut.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>Indique une opération en cours (bouton désactivé).</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Message d'occupation (progression).</summary>
    [ObservableProperty]
    private string _busyMessage = string.Empty;

    /// <summary>Message d'erreur à afficher.</summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>Message d'information/succès.</summary>
    [ObservableProperty]
    private string _infoMessage = string.Empty;

    /// <summary>Message de statut courant, dérivé de l'opération ou du dernier résultat.</summary>
    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>Ton du message courant — bascule la couleur du tiroir (ok / err).</summary>
    [ObservableProperty]
    private TonStatut _ton;

    /// <summary>Déclenché quand l'occupation change.</summary>
    protected virtual void AuChangementDOccupation()
    {
    }

    /// <summary>
    /// Re-dérive les phrases visibles (statut, erreurs, infos) — appelé quand la langue change,
    /// puis notifie toutes les propriétés.
    /// </summary>
    public virtual void Retraduire()
    {
        // Each assignment fires its change hook, so the status line is recomputed from the newly
        // resolved text before Message itself is resolved last.
        BusyMessage = global::Localization.Localizer.Resolve(BusyMessage);
        ErrorMessage = global::Localization.Localizer.Resolve(ErrorMessage);
        InfoMessage = global::Localization.Localizer.Resolve(InfoMessage);
        Message = global::Localization.Localizer.Resolve(Message);
        // An empty property name tells bindings that every property changed, so views reread even
        // the values whose text stayed the same.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Recalcule <see cref="Message"/> et <see cref="Ton"/> selon l'état.</summary>
    protected void RafraichirStatut()
    {
        // IsBusy with an empty BusyMessage falls through to the next case. With ErrorMessage "x",
        // the line then shows "x" in the error tone.
        if (IsBusy && !string.IsNullOrEmpty(BusyMessage))
        {
            Message = BusyMessage;
            Ton = TonStatut.Neutre;
        }
        else if (!string.IsNullOrEmpty(ErrorMessage))
        {
            Message = ErrorMessage;
            Ton = TonStatut.Erreur;
        }
        else if (!string.IsNullOrEmpty(InfoMessage))
        {
            Message = InfoMessage;
            Ton = TonStatut.Succes;
        }
        else
        {
            Message = string.Empty;
            Ton = TonStatut.Neutre;
        }
    }

    /// <summary>
    /// These generated partial methods run after each property change. Message and Ton are only
    /// outputs and have no hook, so setting them directly does not trigger a recompute.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RafraichirStatut();
        AuChangementDOccupation();
    }

    partial void OnBusyMessageChanged(string value) => RafraichirStatut();

    partial void OnErrorMessageChanged(string value) => RafraichirStatut();

    partial void OnInfoMessageChanged(string value) => RafraichirStatut();
}
