/*
 * Swaps a game folder for a freshly built one using two renames, with every move, wait and
 * deletion done through caller-supplied callbacks. Replace first clears any leftover backup, then
 * moves the live folder to the backup path and moves the temporary folder into place. It then
 * deletes the backup, and each move goes through Retry. If the swap fails, it tries to move the
 * backup back and reports through BlockedException whether that worked. TryRename offers the same
 * restore on its own, and GetRefusalMotif turns a deletion report into the motif carried by
 * RefusalException.
 */
using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>
/// Remplacement atomique du dossier du jeu : on bâtit le nouveau contenu à côté puis on bascule
/// d'un seul coup pour ne jamais laisser un état mi-installé si l'opération s'interrompt.
/// </summary>
public static class DirectoryReplacer
{
    /// <summary>
    /// Total tries per move in Retry, counting the first: 5 means at most four pauses before the
    /// last error escapes.
    /// </summary>
    public const int MaxAttempts = 5;

    public static void Replace(string existant, string temporaire, string sauvegarde, Action<string, string> deplacer, Action pause, Func<string, DeletionReport> gardeRetrait, Action? apresLEchange = null)
    {
        ArgumentNullException.ThrowIfNull(deplacer, StringTable.StringSlot1147());
        ArgumentNullException.ThrowIfNull(pause, StringTable.StringSlot1148());
        ArgumentNullException.ThrowIfNull(gardeRetrait, StringTable.StringSlot1149());

        // A leftover backup must be gone before the live folder can be renamed onto its path. A
        // refusal becomes a RefusalException, and any other failure to delete is reported as the
        // game being open.
        if (Directory.Exists(sauvegarde) || File.Exists(sauvegarde))
        {
            DeletionReport avant = gardeRetrait(sauvegarde);
            if (avant.Issue == IssueDEffacement.Refuse)
            {
                throw new RefusalException(GetRefusalMotif(avant), avant.Chemin ?? sauvegarde);
            }
            if (!avant.EstEfface)
            {
                throw new BlockedException(RaisonDuBlocage.JeuOuvert, StringTable.StringSlot1150() + Path.GetFileName(sauvegarde) + StringTable.StringSlot1151(), null);
            }
        }

        // With no current folder this step is skipped, so no backup exists and a later failure
        // counts as already rolled back.
        if (Directory.Exists(existant))
        {
            try
            {
                Retry(() => deplacer(existant, sauvegarde), pause);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new BlockedException(RaisonDuBlocage.JeuOuvert, e.Message, e);
            }
        }

        try
        {
            Retry(() => deplacer(temporaire, existant), pause);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // restaure starts true when there is no backup, since nothing needs putting back.
            // Otherwise it becomes true only if the backup is moved back to the live path, and the
            // thrown reason tells the caller which state the folder is in.
            bool restaure = !Directory.Exists(sauvegarde);
            if (!restaure)
            {
                try
                {
                    Retry(() => deplacer(sauvegarde, existant), pause);
                    restaure = true;
                }
                catch (Exception retour) when (retour is IOException || retour is UnauthorizedAccessException)
                {
                    Logger.Courant.Info(StringTable.StringSlot1152(), retour);
                }
            }
            throw new BlockedException(restaure ? RaisonDuBlocage.EchangeAnnule : RaisonDuBlocage.EchangeInacheve, e.Message, e);
        }

        // Runs after the new folder is in place but before the backup is removed, so the old
        // content still exists while it runs.
        apresLEchange?.Invoke();

        // Failing to remove the backup only logs a warning, because the swap has already succeeded
        // and the next Replace clears it first.
        if (Directory.Exists(sauvegarde))
        {
            DeletionReport apres = gardeRetrait(sauvegarde);
            if (!apres.EstEfface)
            {
                Logger.Courant.Warn($"{StringTable.StringSlot900()}{Path.GetFileName(sauvegarde)}{StringTable.StringSlot1153()}{apres.Issue}{StringTable.StringSlot878()}{apres.Raison}{StringTable.StringSlot1154()}", null);
            }
        }
    }

    /// <summary>
    /// Single-attempt restore: it moves the backup back only when the live folder is missing and a
    /// backup exists, returning true only in that case. I/O and access errors are logged and yield
    /// false.
    /// </summary>
    public static bool TryRename(string existant, string sauvegarde, Action<string, string> deplacer)
    {
        ArgumentNullException.ThrowIfNull(deplacer, StringTable.StringSlot1147());
        try
        {
            if (Directory.Exists(existant) || !Directory.Exists(sauvegarde))
            {
                return false;
            }
            deplacer(sauvegarde, existant);
            Logger.Courant.Info(StringTable.StringSlot1155());
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Logger.Courant.Warn(StringTable.StringSlot1156(), e);
            return false;
        }
    }

    /// <summary>
    /// Open handles and active processes map to LienDedans; every other reason maps to Etranger.
    /// </summary>
    public static MotifDeRefus GetRefusalMotif(DeletionReport rapport)
    {
        ArgumentNullException.ThrowIfNull(rapport, StringTable.StringSlot1157());
        if (rapport.Raison is RaisonDuRefusDEffacement.HandleOuvert or RaisonDuRefusDEffacement.ProcessusActif)
        {
            return MotifDeRefus.LienDedans;
        }
        return MotifDeRefus.Etranger;
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are retried. The filter stops catching once
    /// the counter reaches MaxAttempts, so the fifth failure propagates; pause runs between tries,
    /// never after the last.
    /// </summary>
    private static void Retry(Action action, Action pause)
    {
        int tentative = 1;
        while (true)
        {
            try
            {
                action();
                return;
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && tentative < MaxAttempts)
            {
                tentative++;
                pause();
            }
        }
    }
}

public sealed class BlockedException : System.IO.IOException
{
    public BlockedException()
    {
    }

    public BlockedException(string message) : base(message)
    {
    }

    public BlockedException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Motif du blocage permettant au lanceur d'adapter la reprise et le message affiché.</summary>
    public BlockedException(RaisonDuBlocage raison, string message, Exception? innerException) : base(message, innerException)
    {
        Raison = raison;
    }

    /// <summary>
    /// Constructors that take no reason leave this at the default value of RaisonDuBlocage.
    /// </summary>
    public RaisonDuBlocage Raison { get; }
}
