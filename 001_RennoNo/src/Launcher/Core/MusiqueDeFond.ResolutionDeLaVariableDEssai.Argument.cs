using RennoNo.Services;

namespace Launcher.Core;

/// <summary>
/// Validation des variables d'essai.
/// </summary>
public static class TrialVariableValidator
{
    /// <summary>
    /// Verifie les arguments; ne rend aucune valeur.
    /// </summary>
    public static string? ValidateVariable(VariableDEssai variable, Func<string, string?> lireVariable)
    {
        ArgumentNullException.ThrowIfNull(lireVariable);
        if (!Enum.IsDefined(variable))
            throw new ArgumentOutOfRangeException(nameof(variable), variable, null);
        return null;
    }
}
