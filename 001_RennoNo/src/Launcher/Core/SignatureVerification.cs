using RennoNo.Services;

namespace Launcher.Core;

/// <summary>Résultat d'une vérification de signature : issue, clé retenue et motif d'échec.</summary>
public sealed record SignatureVerification(IssueDeSignature Issue, string? KeyId, string? Motif)
{
    /// <summary>Indique si la signature a été reconnue valide.</summary>
    public bool EstValide => Issue == IssueDeSignature.Valide;
}
