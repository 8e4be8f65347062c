namespace Launcher.Core;

/// <summary>
/// Prépare le processus avant toute autre étape du démarrage, et relève les variables
/// d'environnement qui feraient entrer du code extérieur dans le launcher.
/// </summary>
public static class EnvironmentSetup
{
    /// <summary>Les variables du runtime .NET qui chargent du code ou des dépendances d'ailleurs.</summary>
    private static readonly string[] VariablesSensibles =
    [
        "DOTNET_STARTUP_HOOKS",
        "DOTNET_ADDITIONAL_DEPS",
        "DOTNET_SHARED_STORE",
        "CORECLR_ENABLE_PROFILING",
        "COR_ENABLE_PROFILING",
    ];

    /// <summary>
    /// Rattache le répertoire de travail au dossier du launcher, pour que rien ne se lise depuis le
    /// dossier d'où il a été lancé. Vrai quand le répertoire a dû changer.
    /// </summary>
    public static bool Prepare()
    {
        string dossier = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (string.Equals(Path.TrimEndingDirectorySeparator(Environment.CurrentDirectory), dossier, StringComparison.Ordinal))
        {
            return false;
        }
        Environment.CurrentDirectory = dossier;
        return true;
    }

    /// <summary>Un avertissement par variable sensible posée, lue par <paramref name="lireVariable"/>.</summary>
    public static IReadOnlyList<string> CollectWarnings(Func<string, string?> lireVariable)
    {
        ArgumentNullException.ThrowIfNull(lireVariable);
        return VariablesSensibles
            .Where(nom => !string.IsNullOrEmpty(lireVariable(nom)))
            .Select(nom => $"{nom} est posée : du code extérieur peut entrer dans le launcher.")
            .ToArray();
    }
}
