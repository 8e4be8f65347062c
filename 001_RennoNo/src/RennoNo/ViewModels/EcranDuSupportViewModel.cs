namespace RennoNo.ViewModels;

/// <summary>Enveloppe d’écran : délègue la retraduction des textes à <see cref="FicheDuSupportViewModel"/>.</summary>
public sealed class EcranDuSupportViewModel : ViewModelBase
{
    public EcranDuSupportViewModel(FicheDuSupportViewModel fiche)
    {
        Fiche = fiche ?? throw new ArgumentNullException(nameof(fiche));
    }

    public FicheDuSupportViewModel Fiche { get; }

    public override void Retraduire()
    {
        base.Retraduire();
        Fiche.Retraduire();
    }
}
