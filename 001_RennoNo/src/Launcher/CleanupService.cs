/*
 * Deletes one work entry under a game root only after proving it may. The name must resolve to the
 * root's Extraction or Ancienne path, and the root must exist and not be a link. The whole tree is
 * then listed and checked for links and size before anything is removed. Files, then folders, go
 * through the FileRemover, each retried through Essayer, and each outcome comes back as a
 * DeletionReport.
 */
using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Efface un dossier de travail d'une racine du jeu (l'extraction, l'ancienne version), et rien
/// d'autre : un autre nom, une racine douteuse ou un lien dedans sont refusés avant d'effacer.
/// </summary>
public static class CleanupService
{
    /// <summary>Au-delà, l'inventaire s'arrête et l'effacement est refusé.</summary>
    public const int EntreesAuPlus = 200_000;

    /// <summary>Essais d'effacement d'une entrée avant de s'avouer partiel.</summary>
    public const int Tentatives = 5;

    /// <summary>
    /// A Partiel report names the entry that stuck. Entries handled before it are already deleted
    /// and stay so.
    /// </summary>
    public static DeletionReport Effacer(GameRoot racine, string nom, Action patienter, FileRemover disque)
    {
        ArgumentNullException.ThrowIfNull(racine);
        ArgumentNullException.ThrowIfNull(patienter);
        ArgumentNullException.ThrowIfNull(disque);

        var cible = EmplacementPermis(racine, nom);
        if (cible is null)
        {
            return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.NomInterdit, nom);
        }

        var dossierRacine = new DirectoryInfo(racine.Chemin);
        if (!dossierRacine.Exists || dossierRacine.LinkTarget is not null)
        {
            return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.RacineNonProuvee, racine.Chemin);
        }

        FileSystemInfo entree = Directory.Exists(cible) ? new DirectoryInfo(cible) : new FileInfo(cible);
        // If nothing exists at cible, the FileInfo reports Exists false and the call reports
        // Efface, so repeating a finished deletion succeeds.
        if (!entree.Exists)
        {
            return new DeletionReport(IssueDEffacement.Efface, null, cible);
        }

        if (entree.LinkTarget is not null)
        {
            return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.LienDedans, cible);
        }

        // L'inventaire entier d'abord : rien n'est effacé tant qu'un lien ou un excès reste possible.
        var fichiers = new List<string>();
        var dossiers = new List<string>();
        if (entree is DirectoryInfo dossier)
        {
            var refus = Inventorier(dossier, fichiers, dossiers);
            if (refus is not null)
            {
                return refus;
            }
            dossiers.Add(dossier.FullName);
        }
        else
        {
            fichiers.Add(entree.FullName);
        }

        foreach (var fichier in fichiers)
        {
            if (!Essayer(() => disque.EffacerUnFichier(fichier), patienter))
            {
                return new DeletionReport(IssueDEffacement.Partiel, RaisonDuRefusDEffacement.HandleOuvert, fichier);
            }
        }

        // Les plus profonds d'abord : chacun est vide quand vient son tour.
        foreach (var sousDossier in dossiers.OrderByDescending(d => d.Length))
        {
            // A child's full path is longer than its parent's, so sorting by length puts each
            // subfolder before the folder holding it, for example …\x\a\b before …\x\a.
            if (!Essayer(() => disque.EffacerUnDossierVide(sousDossier), patienter))
            {
                return new DeletionReport(IssueDEffacement.Partiel, RaisonDuRefusDEffacement.HandleOuvert, sousDossier);
            }
        }

        return new DeletionReport(IssueDEffacement.Efface, null, cible);
    }

    /// <summary>
    /// Le chemin complet du nom sous la racine s'il désigne l'un de ses dossiers de travail,
    /// sinon null.
    /// </summary>
    private static string? EmplacementPermis(GameRoot racine, string? nom)
    {
        // The name must be one bare segment. Path.GetFileName returns 'b' for 'a/b', so separators
        // fail the equality, while '.' and '..' pass it and are refused explicitly.
        if (string.IsNullOrEmpty(nom) || nom is "." or ".." || !string.Equals(Path.GetFileName(nom), nom, StringComparison.Ordinal))
        {
            return null;
        }

        var cible = Path.GetFullPath(Path.Combine(racine.Chemin, nom));
        var chemin = Path.GetFullPath(racine.Chemin);
        // A permitted path equal to the root itself is skipped, so the root can never be the
        // target. The comparisons are ordinal and so case-sensitive.
        foreach (var permis in new[] { racine.Extraction, racine.Ancienne })
        {
            var complet = Path.GetFullPath(permis);
            if (!string.Equals(complet, chemin, StringComparison.Ordinal)
                && string.Equals(complet, cible, StringComparison.Ordinal))
            {
                return cible;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and returns null once every entry is
    /// listed, otherwise the refusal. The count is checked before each entry is added, so exactly
    /// EntreesAuPlus descendants pass and the 200,001st refuses. TropDEntrees and
    /// InventaireIncomplet name the top folder, while LienDedans names the link itself.
    /// </summary>
    private static DeletionReport? Inventorier(DirectoryInfo dossier, List<string> fichiers, List<string> dossiers)
    {
        var aVoir = new Stack<DirectoryInfo>();
        aVoir.Push(dossier);
        try
        {
            while (aVoir.Count > 0)
            {
                foreach (var entree in aVoir.Pop().EnumerateFileSystemInfos())
                {
                    if (fichiers.Count + dossiers.Count >= EntreesAuPlus)
                    {
                        return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.TropDEntrees, dossier.FullName);
                    }
                    if (entree.LinkTarget is not null)
                    {
                        return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.LienDedans, entree.FullName);
                    }
                    if (entree is DirectoryInfo sousDossier)
                    {
                        dossiers.Add(sousDossier.FullName);
                        aVoir.Push(sousDossier);
                    }
                    else
                    {
                        fichiers.Add(entree.FullName);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DeletionReport(IssueDEffacement.Refuse, RaisonDuRefusDEffacement.InventaireIncomplet, dossier.FullName);
        }
        return null;
    }

    /// <summary>
    /// Runs effacer up to Tentatives times and calls patienter only between failures, so with 5
    /// tries there are at most 4 waits before false. Other exception types propagate to the caller.
    /// </summary>
    private static bool Essayer(Action effacer, Action patienter)
    {
        for (var essai = 1; ; essai++)
        {
            try
            {
                effacer();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (essai >= Tentatives)
                {
                    return false;
                }
                patienter();
            }
        }
    }
}
