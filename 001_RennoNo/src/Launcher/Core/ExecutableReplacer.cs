/*
 * Swaps a staged copy of an executable into the executable's path, keeps the previous file under a
 * backup name, checks the swapped-in file's SHA-256 against an expected hex digest and then starts
 * it. ReplaceAsync drives the sequence in this order: move into place, verify, run the
 * LibererLaPlace callback, launch through the Lancer delegate and watch the process with
 * ObserveAsync. If the launch is refused or the process stops in error, it runs ReprendreLaPlace
 * and puts the backup back. File steps retry up to Tentatives times, with PauseEntreTentatives
 * between tries, timed by the Horloge provider. Only IOException and UnauthorizedAccessException
 * are treated as retryable file errors.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Buffers;
using RennoNo.Services;
using Resources;

namespace Launcher.Core;

public sealed class ExecutableReplacer
{
    public const string OldSuffix = ".old";
    public const string NewSuffix = ".new";

    /// <summary>
    /// The init-only Lancer property replaces this delegate; a null result or one of the caught
    /// exceptions counts as a refused launch.
    /// </summary>
    private Func<ProcessStartInfo, IProcessExit?> lancer = ProcessWrapper.Start;
    /// <summary>
    /// This clock drives every delay and the startup timeout, so a TimeProvider given through
    /// Horloge controls all waiting.
    /// </summary>
    private TimeProvider horloge = TimeProvider.System;

    public ExecutableReplacer(string executable, string empreinteAttendue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentException.ThrowIfNullOrWhiteSpace(empreinteAttendue);
        Executable = executable;
        EmpreinteAttendue = empreinteAttendue;
        // The backup path is fixed at construction, while Nouveau is recomputed on each read.
        Ancien = executable + StringTable.QD();
    }

    public string Executable { get; }
    public string Nouveau => Executable + StringTable.Qd();
    public string Ancien { get; private set; }
    public string EmpreinteAttendue { get; }
    public Action? LibererLaPlace { get; init; }
    public Action? ReprendreLaPlace { get; init; }
    public Func<ProcessStartInfo, IProcessExit?> Lancer { get => lancer; init => lancer = value; }
    public TimeProvider Horloge { get => horloge; init => horloge = value; }
    /// <summary>
    /// Values of zero or less still give one attempt, because each retry loop uses Math.Max(1,
    /// Tentatives); with the defaults, a loop waits at most 9 × 1 s in total.
    /// </summary>
    public int Tentatives { get; init; } = 10;
    public TimeSpan PauseEntreTentatives { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan DelaiDeDemarrage { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan IntervalleDObservation { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Set only when no executable existed and the staged file was moved straight in; restoring
    /// then means deleting Executable rather than moving a backup back.
    /// </summary>
    private bool aRemplacementTermine;

    /// <summary>
    /// Met <see cref="Nouveau"/> à la place de <see cref="Executable"/> (l'ancien gardé en <see cref="Ancien"/>),
    /// vérifie son empreinte, lui cède la place et le lance ; s'il est refusé ou s'arrête en erreur,
    /// l'ancien est remis et la place reprise.
    /// </summary>
    public async Task<IssueDuRemplacement> ReplaceAsync(CancellationToken jeton = default)
    {
        // A failed swap returns before any callback runs or any file is hashed.
        if (!await AttendreAncienExecutableAsync(jeton).ConfigureAwait(false)) return IssueDuRemplacement.RemplacementImpossible;
        // Hashes whatever now sits at Executable; if no file is there, the check passes.
        if (!await EstConformeOuAbsentAsync().ConfigureAwait(false))
        {
            await RepristinerAncienExecutableAsync(jeton).ConfigureAwait(false);
            return IssueDuRemplacement.EmpreinteFausse;
        }

        // Runs only after verification succeeds; every later path that does not end in
        // NouvelleVersionLancee calls ReprendreLaPlace before restoring.
        LibererLaPlace?.Invoke();
        IProcessExit? processus;
        try { processus = lancer(CreateStartInfo(Executable)); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            processus = null;
        }

        var issue = IssueDuRemplacement.LancementRefuse;
        if (processus is not null)
        {
            using (processus)
            {
                // Only a non-zero exit code counts as failure; showing a window, exiting with 0,
                // timing out or an unreadable status all count as launched.
                issue = await ObserveAsync(processus, horloge, DelaiDeDemarrage, IntervalleDObservation).ConfigureAwait(false)
                    == Observation.ArreteeEnErreur ? IssueDuRemplacement.NouvelleVersionArretee : IssueDuRemplacement.NouvelleVersionLancee;
            }
        }
        if (issue == IssueDuRemplacement.NouvelleVersionLancee) return issue;

        ReprendreLaPlace?.Invoke();
        await RepristinerAncienExecutableAsync(jeton).ConfigureAwait(false);
        return issue;
    }

    private async Task<bool> AttendreAncienExecutableAsync(CancellationToken jeton)
    {
        // Each attempt either moves the staged file into an empty path, or renames the current
        // executable to Ancien and then moves the staged file in; a failed rename just goes on to
        // the next attempt.
        for (var tentative = 1; tentative <= Math.Max(1, Tentatives); tentative++)
        {
            if (tentative > 1) await Task.Delay(PauseEntreTentatives, horloge, jeton).ConfigureAwait(false);
            if (!File.Exists(Executable))
            {
                try { File.Move(Nouveau, Executable); aRemplacementTermine = true; return true; }
                catch (Exception exception) when (EstErreurFichierRemplacement(exception))
                {
                    continue;
                }
            }
            try { File.Move(Executable, Ancien); }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception)) { continue; }
            var ancienRestaure = false;
            try { File.Move(Nouveau, Executable); return true; }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception)) { ancienRestaure = true; }

            // Once the executable has been renamed but the staged file cannot take its path, the
            // backup is put back before retrying; if even that fails, the swap is abandoned with
            // no further attempts.
            if (!ancienRestaure) continue;
            if (!await RepristinerAncienExecutableAsync(jeton).ConfigureAwait(false)) return false;
        }

        return false;
    }

    private async Task<bool> RepristinerAncienExecutableAsync(CancellationToken jeton)
    {
        if (aRemplacementTermine)
        {
            if (await EffacerFichierAsync(Executable, Tentatives, PauseEntreTentatives, horloge, jeton).ConfigureAwait(false)) return true;
            Logger.Courant.Signaler(StringTable.GetString4071(), null);
            return false;
        }

        Exception? erreur = null;
        // Scratch path used only when moving the backup over Executable fails.
        var temporaire = Executable + StringTable.GetString4072();
        for (var tentative = 1; tentative <= Math.Max(1, Tentatives); tentative++)
        {
            if (tentative > 1) await Task.Delay(PauseEntreTentatives, horloge, jeton).ConfigureAwait(false);
            try
            {
                File.Move(Ancien, Executable, overwrite: true);
                return true;
            }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception))
            {
                erreur = exception;
            }

            try
            {
                // This fallback copies the backup, which leaves Ancien in place, then moves the
                // copy over Executable and logs the earlier move error with it.
                File.Copy(Ancien, temporaire, overwrite: true);
                File.Move(temporaire, Executable, overwrite: true);
                Logger.Courant.Signaler(StringTable.GetString4073() + Path.GetFileName(Ancien) + StringTable.StringSlot1017(), erreur);
                return true;
            }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception))
            {
                erreur = exception;
                // The partial copy is removed, with IO failures ignored, so the next attempt
                // starts from scratch.
                try { File.Delete(temporaire); }
                catch (Exception suppression) when (EstErreurFichierRemplacement(suppression)) { }
            }
        }

        Logger.Courant.Informer(StringTable.GetString4074() + Path.GetFileName(Ancien) + StringTable.CachedString70(), erreur);
        return false;
    }

    private static bool EstErreurFichierRemplacement(Exception exception) =>
        exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Deletes every file in the executable's folder that IsBackupOf accepts. A missing folder
    /// counts as success, while a failed listing returns false without deleting anything.
    /// </summary>
    public static async Task<bool> DeleteBackupsAsync(string executable, int tentatives, TimeSpan pause, TimeProvider horloge, CancellationToken jeton)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        var dossier = Path.GetDirectoryName(Path.GetFullPath(executable));
        if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return true;
        string[] reservations;
        try
        {
            reservations = Directory.EnumerateFiles(dossier, Path.GetFileName(executable) + StringTable.GetString4079())
                .Where(chemin => IsBackupOf(executable, chemin))
                .ToArray();
        }
        catch (Exception exception) when (EstErreurFichierRemplacement(exception))
        {
            return false;
        }

        var toutesEffacees = true;
        foreach (var reservation in reservations)
        {
            // The &= keeps deleting the remaining files after a failure and still reports false if
            // any single deletion failed.
            toutesEffacees &= await EffacerFichierAsync(reservation, tentatives, pause, horloge, jeton).ConfigureAwait(false);
        }

        return toutesEffacees;
    }

    /// <summary>
    /// Accepts either the exact backup name, or the prefix followed by exactly 32 hex digits and
    /// the backup suffix; all comparisons ignore case, and the directory parts of both paths are
    /// ignored.
    /// </summary>
    public static bool IsBackupOf(string executable, string chemin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentException.ThrowIfNullOrWhiteSpace(chemin);
        var reservation = Path.GetFileName(chemin);
        var prefixe = Path.GetFileName(executable) + StringTable.CachedString17();
        if (string.Equals(reservation, Path.GetFileName(executable) + StringTable.QD(), StringComparison.OrdinalIgnoreCase)) return true;
        if (!reservation.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase) || !reservation.EndsWith(StringTable.QD(), StringComparison.OrdinalIgnoreCase)) return false;
        // For example, with a 10-character prefix and a 4-character suffix, a 46-character name
        // yields the 32 characters from index 10 to 41.
        var empreinte = reservation[prefixe.Length..^StringTable.QD().Length];
        return empreinte.Length == 32 && empreinte.All(Uri.IsHexDigit);
    }

    public static ProcessStartInfo CreateStartInfo(string cheminExecutable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cheminExecutable);
        // Relative paths resolve against the current directory; the process then starts without
        // the shell, with its own folder as working directory.
        var cheminAbsolu = Path.GetFullPath(cheminExecutable);
        return new ProcessStartInfo
        {
            FileName = cheminAbsolu,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(cheminAbsolu) ?? string.Empty
        };
    }

    public static FileStream CreateFreshFile(string chemin, Action<string>? effacer = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chemin);
        (effacer ?? (fichier =>
        {
            try { File.Delete(fichier); }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception)) { }
        }))(chemin);
        return new FileStream(chemin, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    }

    private static bool EstLienOuPointDeReparse(string chemin)
    {
        try
        {
            return new FileInfo(chemin).LinkTarget is not null;
        }
        catch (Exception exception) when (EstErreurFichierRemplacement(exception))
        {
            // An IO or access error counts as a link, so EffacerFichierAsync leaves the attributes
            // of a path it cannot inspect unchanged.
            return true;
        }
    }

    private async Task<bool> EstConformeOuAbsentAsync()
    {
        for (var tentative = 1; tentative <= Math.Max(1, Tentatives); tentative++)
        {
            // Unlike the other retry loops, this delay takes no cancellation token.
            if (tentative > 1) await Task.Delay(PauseEntreTentatives, horloge).ConfigureAwait(false);
            if (!File.Exists(Executable)) return true;
            try
            {
                var lecture = new FileStream(Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
                await using (lecture.ConfigureAwait(false))
                {
                    // Convert.ToHexString yields uppercase digits, hence the case-insensitive
                    // comparison with the expected digest.
                    var empreinte = Convert.ToHexString(await SHA256.HashDataAsync(lecture).ConfigureAwait(false));
                    return string.Equals(empreinte, EmpreinteAttendue, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception))
            {
            }
        }

        // Reached only when every attempt failed to read the file, which counts as a mismatch.
        return false;
    }

    private static async Task<bool> EffacerFichierAsync(string chemin, int tentatives, TimeSpan pause, TimeProvider horloge, CancellationToken jeton)
    {
        for (var tentative = 1; tentative <= Math.Max(1, tentatives); tentative++)
        {
            if (tentative > 1) await Task.Delay(pause, horloge, jeton).ConfigureAwait(false);
            try
            {
                // ReadOnly is cleared only on an existing file that is not a link, so File.Delete
                // can remove it.
                if (File.Exists(chemin) && !EstLienOuPointDeReparse(chemin) && (File.GetAttributes(chemin) & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(chemin, FileAttributes.Normal);
                }
                // File.Delete does not throw for a missing file, so an absent path counts as
                // deleted.
                File.Delete(chemin);
                return true;
            }
            catch (Exception exception) when (EstErreurFichierRemplacement(exception))
            {
            }
        }

        return false;
    }

    internal enum Observation { Montree, SortieNormale, ArreteeEnErreur, DelaiDepasse }

    internal static async Task<Observation> ObserveAsync(
        IProcessExit processus,
        TimeProvider horloge,
        TimeSpan delaiDeDemarrage,
        TimeSpan intervalle)
    {
        ArgumentNullException.ThrowIfNull(processus);
        ArgumentNullException.ThrowIfNull(horloge);
        var debut = horloge.GetTimestamp();
        while (true)
        {
            try
            {
                // Status is read before the timeout check, so an exit seen on the last poll is
                // still classified rather than reported as a timeout.
                if (processus.MontreUneFenetre) return Observation.Montree;
                if (processus.EstSortie) return processus.CodeDeSortie == 0 ? Observation.SortieNormale : Observation.ArreteeEnErreur;
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // A status that cannot be read is logged and reported like a timeout, which
                // ReplaceAsync treats as a successful launch.
                Logger.Courant.Signaler(StringTable.GetString4070(), exception);
                return Observation.DelaiDepasse;
            }
            if (horloge.GetElapsedTime(debut) >= delaiDeDemarrage) return Observation.DelaiDepasse;
            // With the defaults of 60 s and 250 ms, this loop polls about 240 times before
            // reporting DelaiDepasse.
            await Task.Delay(intervalle, horloge).ConfigureAwait(false);
        }
    }
}
