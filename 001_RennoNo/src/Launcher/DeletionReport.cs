using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Le bilan d'un effacement : effacé, partiel ou refusé, avec la raison d'un refus et le
/// chemin qui l'a causé.
/// </summary>
public sealed record DeletionReport(IssueDEffacement Issue, RaisonDuRefusDEffacement? Raison = null, string? Chemin = null)
{
    public bool EstEfface => Issue == IssueDEffacement.Efface;
}
