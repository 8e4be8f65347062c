namespace Launcher.Core;

/// <summary>Le chemin réel d'un dossier, liens (jonctions, liens symboliques) remplacés par leur cible.</summary>
internal static class PathResolver
{
    /// <summary>
    /// Résout chaque dossier lié du chemin, de la racine vers la feuille, jusqu'à sa cible finale ;
    /// null quand le chemin ne traverse aucun lien (aucun point de réanalyse).
    /// </summary>
    public static string? ResoudreLesLiens(string chemin)
    {
        string complet = Path.GetFullPath(chemin);
        string racine = Path.GetPathRoot(complet) ?? string.Empty;
        string courant = racine;
        bool lie = false;
        foreach (string partie in complet[racine.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            courant = Path.Combine(courant, partie);
            var dossier = new DirectoryInfo(courant);
            if (dossier.Exists && dossier.LinkTarget is not null)
            {
                courant = dossier.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? courant;
                lie = true;
            }
        }
        return lie ? courant : null;
    }
}
