namespace Launcher.Core;

/// <summary>
/// Les dossiers d'un profil du launcher : <see cref="Racine"/> sous les données locales de
/// l'utilisateur, et <see cref="Ancien"/>, le même nom sous les données itinérantes où écrivaient
/// les versions précédentes. Tant que la migration n'a pas eu lieu, un fichier encore seul dans
/// l'ancien dossier s'y lit.
/// </summary>
public sealed class ProfileFolders
{
    public ProfileFolders(string dossierLocal, string nomDuDossier, string? dossierItinerant)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossierLocal);
        ArgumentException.ThrowIfNullOrWhiteSpace(nomDuDossier);
        Racine = Path.Combine(dossierLocal, nomDuDossier);
        Ancien = Path.Combine(dossierItinerant ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), nomDuDossier);
    }

    /// <summary>Le dossier du profil.</summary>
    public string Racine { get; }

    /// <summary>Le dossier où les versions précédentes gardaient le profil.</summary>
    public string Ancien { get; }

    /// <summary>Le profil du launcher pour l'utilisateur courant.</summary>
    public static ProfileFolders CreateForCurrentUser()
        => new(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), LauncherConstants.AppDataFolderName, null);

    /// <summary>Le profil par défaut : celui de l'utilisateur courant.</summary>
    public static ProfileFolders CreateDefault() => CreateForCurrentUser();

    /// <summary>
    /// Le dossier où lire ou écrire <paramref name="fichier"/> : l'ancien tant que le fichier n'est que
    /// là, sinon le dossier du profil.
    /// </summary>
    public string ChooseExistingFolder(string fichier)
    {
        ArgumentNullException.ThrowIfNull(fichier);
        return !EstLeMeme(Racine, Ancien) && !File.Exists(Path.Combine(Racine, fichier)) && File.Exists(Path.Combine(Ancien, fichier))
            ? Ancien
            : Racine;
    }

    /// <summary>La racine des données du jeu : l'ancien dossier tant qu'il est seul à exister.</summary>
    public string ResolveGameRoot()
        => !EstLeMeme(Racine, Ancien) && !Directory.Exists(Racine) && Directory.Exists(Ancien) ? Ancien : Racine;

    /// <summary>
    /// Déplace dans le dossier du profil ce que l'ancien dossier porte encore et qui n'y est pas déjà,
    /// puis efface l'ancien dossier s'il est vide. Un élément qui ne se déplace pas reste où il est.
    /// </summary>
    public void MigrateLegacyData(Logger journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        if (EstLeMeme(Racine, Ancien) || !Directory.Exists(Ancien))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Racine);
            foreach (string element in Directory.EnumerateFileSystemEntries(Ancien))
            {
                string cible = Path.Combine(Racine, Path.GetFileName(element));
                if (File.Exists(cible) || Directory.Exists(cible))
                {
                    continue;
                }
                try
                {
                    if (Directory.Exists(element)) Directory.Move(element, cible);
                    else File.Move(element, cible);
                    journal.Info($"Données migrées : {element} -> {cible}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    journal.Warn($"Migration impossible : {element}", ex);
                }
            }
            if (!Directory.EnumerateFileSystemEntries(Ancien).Any())
            {
                Directory.Delete(Ancien);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            journal.Warn($"Migration de {Ancien} interrompue", ex);
        }
    }

    private static bool EstLeMeme(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
