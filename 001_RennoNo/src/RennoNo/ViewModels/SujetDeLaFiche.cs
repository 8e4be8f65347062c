using Auth;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RennoNo.ViewModels;

/// <summary>Un sujet proposé par la fiche du support : son libellé traduit, et s'il est le sujet choisi.</summary>
public sealed class SujetDeLaFiche : ObservableObject
{
    private readonly FicheDuSupportViewModel _fiche;

    public SujetDeLaFiche(string code, FicheDuSupportViewModel fiche)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        _fiche = fiche ?? throw new ArgumentNullException(nameof(fiche));
    }

    /// <summary>Le code du sujet, tel que le support le connaît.</summary>
    public string Code { get; }

    public string? Libelle => SupportDraft.GetSubjectText(Code);

    /// <summary>Cocher ce sujet le choisit pour la fiche.</summary>
    public bool Choisi
    {
        get => string.Equals(_fiche.Sujet, Code, StringComparison.Ordinal);
        set
        {
            if (value)
            {
                _fiche.Choisir(Code);
            }
        }
    }

    /// <summary>Le choix ou la langue a changé : le libellé et la coche se relisent.</summary>
    public void Signaler()
    {
        OnPropertyChanged(nameof(Choisi));
        OnPropertyChanged(nameof(Libelle));
    }
}
