/*
 * Fetches a signed release manifest for the configured game channel, downloads the matching
 * archive with resume and stall detection, and installs it by extracting to a staging folder and
 * swapping that folder into the game folder. The manifest bytes are checked against a separately
 * downloaded envelope by the verifier before any field is trusted, and DownloadAsync and
 * InstallArchive then take the accepted ReleaseInfo. Three small text files in the storage
 * directory record the installed version, the executable's relative path and its SHA-256. They are
 * written as temporary files, moved into place during the folder swap, and read back by the status
 * properties and VerifyInstalledExecutable. Disk space is reclaimed by deleting managed archive
 * files, guarded by the folder's busy lease.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core;
using Localization;
using RennoNo.Services;
using Resources;

namespace Launcher;

public sealed partial class GameInstaller
{
    /// <summary>
    /// Names of the three record files kept in the storage directory; the constructor combines each
    /// with that directory, and installation replaces all three together.
    /// </summary>
    public const string ExecutablePathFileName = "game-exe.txt";
    public const string VersionFileName = "game-version.txt";
    public const string ExecutableShaFileName = "game-exe-sha.txt";
    public const int MaxSummaryLength = 200;
    /// <summary>
    /// Upper bound in bytes for the manifest body read by FetchManifestCoreAsync; 1048576 is 1024 ×
    /// 1024.
    /// </summary>
    public const int MaxDownloadBytes = 1048576;
    /// <summary>
    /// Upper bound in bytes for the signature envelope body, far below the manifest cap.
    /// </summary>
    public const int MaxResponseBytes = 8192;
    /// <summary>
    /// Limit that VerifierLongueurDesChemins compares against the game folder length plus one
    /// separator plus the longest archive entry name.
    /// </summary>
    public const int MaxZipPathLength = 259;

    /// <summary>
    /// Intervalle au-delà duquel la progression est de nouveau signalée, même
    /// sans changement de pourcentage.
    /// </summary>
    public static readonly TimeSpan ProgressReportInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Gabarit du nom d'une archive gérée par le lanceur.</summary>
    private static readonly Regex GabaritNomDArchive = new(
        @"^[\p{L}\p{N}_\- ]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
        Regex.InfiniteMatchTimeout);

    /// <summary>
    /// Characters whose presence gets a manifest file name rejected, including the NUL character.
    /// </summary>
    private static readonly SearchValues<char> CaracteresSpeciaux =
        SearchValues.Create(":/\\;%\u0000");

    /// <summary>
    /// Total time allowed for the manifest and envelope requests together, because
    /// FetchManifestAsync starts a single timer for both.
    /// </summary>
    public TimeSpan DelaiDesAppelsApi { get; init; } = ContentReader.DelaiParDefaut;
    /// <summary>
    /// Time allowed for the download's response headers, also passed to the stream copier as its
    /// inactivity limit.
    /// </summary>
    public TimeSpan DelaiDInactivite { get; init; } = TimeSpan.FromSeconds(30);
    public int ReprisesAutomatiques { get; init; } = 3;
    public TimeSpan PauseAvantReprise { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Clock used by every timeout and progress timestamp here, so replacing it changes all timing
    /// together.
    /// </summary>
    public TimeProvider Horloge { get; init; } = TimeProvider.System;
    /// <summary>
    /// The free-space probe, folder mover and file remover can be set at construction, which
    /// replaces the disk behaviour without changing the installer logic.
    /// </summary>
    public Func<string, long> MesurerEspaceLibre { get; init; } = DiskSpaceProbe.EspaceLibre;
    public Action<string, string> DeplacerUnDossier { get; init; } = Directory.Move;
    public FileRemover Disque { get; init; } = FileRemover.DuPoste;
    /// <summary>
    /// Pause used between attempts in EssayerUnTemps and in Patienter, which the deletion and
    /// replacement helpers call between their own attempts.
    /// </summary>
    public TimeSpan PauseEntreTentatives { get; init; } = TimeSpan.FromMilliseconds(500);
    private readonly HttpClient http;
    private readonly JwksSignatureVerifier verifier;
    private readonly string storageDirectory;
    private readonly string versionFile;
    private readonly string shaFile;
    private readonly string exePathFile;
    private readonly DataFolder dossier;

    /// <summary>
    /// Throws ArgumentNullException for a null client or verifier. The storage directory defaults
    /// to the profile's game root and is created at once, so the record-file paths below point into
    /// an existing folder when construction ends.
    /// </summary>
    public GameInstaller(HttpClient http, JwksSignatureVerifier verifier, string? storageDirectory = null, DataFolder? dossier = null)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.storageDirectory = storageDirectory ?? GetDefaultStorageDirectory();
        Directory.CreateDirectory(this.storageDirectory);
        // A DataFolder built on the storage directory is used only when the caller supplies none.
        this.dossier = dossier ?? new DataFolder(this.storageDirectory);
        this.versionFile = Path.Combine(this.storageDirectory, VersionFileName);
        this.exePathFile = Path.Combine(this.storageDirectory, ExecutablePathFileName);
        this.shaFile = Path.Combine(this.storageDirectory, ExecutableShaFileName);
    }

    public static string GetDefaultStorageDirectory() => ProfileFolders.CreateDefault().ResolveGameRoot();

    /// <summary>
    /// SHA-256 (hexadécimal) du fichier exécutable installé tel que le poste l'a
    /// enregistré à l'installation, ou null si aucune mesure n'est connue.
    /// </summary>
    public string? InstalledExecutableSha =>
        File.Exists(shaFile) ? File.ReadAllText(shaFile).Trim() : null;

    /// <summary>
    /// Returns "0" when no version is recorded; IsNewerVersion cannot parse "0" as a Version, so
    /// any different remote string is then reported as newer.
    /// </summary>
    public string LocalVersion =>
        File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0";

    /// <summary>
    /// Chemin relatif (à la racine du jeu) de l'exécutable retenu à la dernière
    /// installation, ou null si aucune installation n'a eu lieu.
    /// </summary>
    public string? InstalledExecutableRelativePath =>
        File.Exists(exePathFile) ? File.ReadAllText(exePathFile).Trim() : null;

    /// <summary>Le dossier du jeu.</summary>
    public DataFolder Dossier => dossier;

    /// <summary>
    /// The game folder of the data folder's current root; ResolveInstallPath joins relative paths
    /// onto it.
    /// </summary>
    public string InstallDirectory => Dossier.Racine.Jeu;

    /// <summary>Le chemin absolu d'un fichier décrit de façon relative à la racine du jeu.</summary>
    public string ResolveInstallPath(string relativePath) => LauncherConstants.ResolveExecutablePath(relativePath, InstallDirectory);

    /// <summary>
    /// Chemin absolu de l'exécutable installé, ou null si le dossier n'est pas
    /// utilisable, si aucun chemin n'est enregistré ou si le fichier est introuvable.
    /// </summary>
    public string? InstalledExecutablePath
    {
        get
        {
            // Each check gives null: an unusable folder, no recorded path, then a recorded path
            // whose file no longer exists.
            if (!Dossier.EstUtilisable) return null;
            var rel = InstalledExecutableRelativePath;
            if (rel is null) return null;
            var abs = ResolveInstallPath(rel);
            return File.Exists(abs) ? abs : null;
        }
    }

    /// <summary>True si l'exécutable installé est présent.</summary>
    public bool IsGameInstalled => InstalledExecutablePath is not null;

    /// <summary>
    /// True si la version du manifeste est plus récente que la version installée.
    /// Comparaison sur le numéro de version : ignore le suffixe de préversion
    /// (ex. « 1.0.0-beta.211028+abcdef » → « 1.0.0 »). À défaut de
    /// pouvoir lire un numéro (version vide ou inconnue), retombe sur une
    /// comparaison d'égalité stricte.
    /// </summary>
    public static bool IsNewerVersion(string remote, string local)
    {
        // Both sides must parse for a numeric comparison. Example: remote "1.2.0-beta.3" and local
        // "1.1.9" become 1.2.0 and 1.1.9, giving true; equal cores such as "1.0.0-rc" and "1.0.0"
        // give false.
        if (TryGetVersionCore(remote, out var remoteCore) &&
            TryGetVersionCore(local, out var localCore))
            return remoteCore > localCore;

        // Fallback when either side fails to parse: any textual difference counts as newer, so
        // "2.0" against "0" returns true because "0" alone is not a valid Version.
        return !string.Equals(remote, local, StringComparison.Ordinal);
    }

    private static bool TryGetVersionCore(string version, out Version core)
    {
        // game-version.txt peut être vide comme demeurer inconnu
        core = new Version(0, 0);
        // Blank input reports failure and core stays 0.0.
        if (string.IsNullOrWhiteSpace(version)) return false;
        // Only a hyphen after the first character cuts the string. A leading hyphen leaves it
        // whole, and a '+' suffix with no hyphen stays in and makes parsing fail.
        var tiret = version.IndexOf('-', StringComparison.Ordinal);
        string corePart = tiret > 0 ? version[..tiret] : version;
        // The assignment stores the parsed value in core, and the null test is always true for a
        // parsed Version, so the expression returns whatever TryParse returned.
        return Version.TryParse(corePart, out var parsed) ? (core = parsed) is not null : false;
    }

    /// <summary>
    /// Lit au plus 800 octets du message d'erreur du serveur, en aplatit les
    /// blancs et le plafonne à <see cref="MaxSummaryLength"/> caractères avant
    /// tout affichage ou journalisation.
    /// </summary>
    public static async Task<string> ReadSummaryAsync(HttpContent content, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(content);

        using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The fixed 800-byte buffer bounds how much of an error body is read, whatever size the
        // server sends.
        var bytes = new byte[800];
        int lu = 0; // octets déjà remplis dans le tampon
        while (true)
        {
            // Each read fills from offset lu onward; the loop ends at end of stream or once all
            // 800 bytes are filled.
            int n = await stream.ReadAsync(bytes.AsMemory(lu), ct).ConfigureAwait(false);
            if (n <= 0) break;
            lu += n;
            if (lu == bytes.Length) break;
        }
        // Splitting with a null separator array splits on any whitespace and drops empty parts, so
        // runs of spaces, tabs and newlines collapse into single spaces.
        var aplati = string.Join(' ', System.Text.Encoding.UTF8.GetString(bytes, 0, lu)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Example: a flattened text of 250 characters returns its first 200 followed by an
        // ellipsis, 201 characters in all.
        return aplati.Length <= MaxSummaryLength
            ? aplati : aplati[..MaxSummaryLength] + "…";
    }

    public async Task<ReleaseInfo> FetchManifestAsync(string authToken, CancellationToken progressCt = default)
    {
        // The timer runs on Horloge and is linked with the caller's token, so either source
        // cancels the requests.
        using var receptionCts = new CancellationTokenSource(DelaiDesAppelsApi, Horloge);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(receptionCts.Token, progressCt);
        try
        {
            return await FetchManifestCoreAsync(authToken, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!progressCt.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, so the timer fired; it is reported as a
            // timeout quoting the limit in whole seconds, e.g. 12.6 seconds shows as 13.
            throw new TimeoutException(Localizer.TranslateFormat(StringTable.CleDelaiDepasse(),
                new object[] { (long)Math.Round(DelaiDesAppelsApi.TotalSeconds) }), ex);
        }
    }

    private async Task<ReleaseInfo> FetchManifestCoreAsync(string authToken, CancellationToken apiToken)
    {
        // The channel is escaped once and reused for both the manifest and the envelope URL.
        var channel = LauncherConstants.GameChannel;
        var escaped = Uri.EscapeDataString(channel);

        using var req = new HttpRequestMessage(HttpMethod.Get, $"{StringTable.GetString4004()}{escaped}");
        req.Headers.Authorization = new AuthenticationHeaderValue(StringTable.SchemaDAutorisation(), authToken);

        // Completing on headers lets the body go through the size-bounded reader instead of being
        // buffered whole.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, apiToken)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The server's error text is shortened by ReadSummaryAsync before it enters the
            // exception message.
            var body = await ReadSummaryAsync(resp.Content, apiToken).ConfigureAwait(false);
            throw new HttpRequestException(
                $"{StringTable.GetString4005()}{(int)resp.StatusCode}{StringTable.SeparateurDErreur()}{body}",
                null, resp.StatusCode);
        }

        byte[] manifestBytes;
        try
        {
            // Reads at most MaxDownloadBytes; an oversized or malformed body surfaces as
            // InvalidDataException and is rewrapped as JsonException, so callers see one exception
            // type for a bad manifest.
            manifestBytes = await ContentReader.LireSansDepasserAsync(resp.Content,
                StringTable.GetString4006(), MaxDownloadBytes, apiToken).ConfigureAwait(false);
        }
        catch (InvalidDataException ex)
        {
            throw new JsonException(ex.Message, ex);
        }
        // Deserialized from the same byte array that is later passed to the verifier, so the
        // checked signature covers exactly the parsed content.
        var manifest = JsonSerializer.Deserialize<ReleaseInfo>(manifestBytes);
        if (manifest is null)
        {
            throw new InvalidOperationException(Localizer.Translate(StringTable.CleManifesteVide()));
        }

        using var envelope = new HttpRequestMessage(HttpMethod.Get,
            $"{StringTable.GetString4007()}{escaped}");
        envelope.Headers.Authorization = new AuthenticationHeaderValue(StringTable.SchemaDAutorisation(), authToken);
        using var envelopeResp = await http.SendAsync(envelope, HttpCompletionOption.ResponseHeadersRead, apiToken)
            .ConfigureAwait(false);
        if (!envelopeResp.IsSuccessStatusCode)
        {
            // Statuses 5xx, 408 and 429 are raised as HttpRequestException carrying the status
            // code, kept apart from other refusals, which are logged and raised as
            // AudioStateException.
            if ((int)envelopeResp.StatusCode is >= 500 or 408 or 429)
            {
                throw new HttpRequestException(
                    $"Erreur transitoire de l'enveloppe de manifeste : HTTP {(int)envelopeResp.StatusCode}",
                    null,
                    envelopeResp.StatusCode);
            }
            Logger.Courant.Erreur($"Erreur serveur de l'enveloppe de manifeste : HTTP {(int)envelopeResp.StatusCode}.", null);
            throw new AudioStateException(Localizer.Translate(StringTable.CleEnveloppeRefusee()));
        }

        byte[] envelopeBytes;
        try
        {
            envelopeBytes = await ContentReader.LireSansDepasserAsync(
                envelopeResp.Content, StringTable.GetString4010(), MaxResponseBytes, apiToken).ConfigureAwait(false);
        }
        catch (InvalidDataException ex)
        {
            Logger.Courant.Erreur($"Enveloppe du manifeste malformée : {ex.Message}", null);
            throw new AudioStateException(Localizer.Translate(StringTable.CleEnveloppeInvalide()));
        }

        // A leading byte order mark and surrounding whitespace are removed from the envelope text
        // before verification.
        var envelopeText = System.Text.Encoding.UTF8.GetString(envelopeBytes).TrimStart('\uFEFF').Trim();
        // Verification happens before any manifest field is checked, so the Kind, Channel and
        // required-field tests below only see signed content.
        if (!await verifier.VerifyEnvelopeAsync(manifestBytes, envelopeText, apiToken).ConfigureAwait(false))
        {
            throw new AudioStateException(Localizer.Translate(StringTable.CleEnveloppeInvalide()));
        }

        if (!ReleaseKinds.MatchesKind(manifest.Kind, StringTable.GetString4012()))
        {
            throw new AudioStateException(Localizer.Translate(StringTable.CleTypeRefuse()));
        }
        // A manifest without a channel is accepted; one naming a different channel is refused by
        // ordinal comparison.
        if (manifest.Channel != null && !string.Equals(manifest.Channel, channel, StringComparison.Ordinal))
        {
            throw new AudioStateException(Localizer.Translate(StringTable.CleCanalDifferent()));
        }
        // Version, Filename, ExecutablePath and Sha256 must all be non-blank, because the
        // download, extraction and record files use them.
        if (string.IsNullOrWhiteSpace(manifest.Version)
            || string.IsNullOrWhiteSpace(manifest.Filename)
            || string.IsNullOrWhiteSpace(manifest.ExecutablePath)
            || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new AudioStateException(Localizer.Translate(StringTable.CleNomDeFichierRefuse()));
        }
        return manifest;
    }

    /// <summary>
    /// Wraps the fixed token in a source function that returns it for every request, so this
    /// overload follows the same path as callers that supply their own token source.
    /// </summary>
    public Task<string> DownloadAsync(ReleaseInfo manifest, string authToken,
        IProgress<DownloadProgress>? progress, CancellationToken ct = default)
        => DownloadWithSourceAsync(manifest, _ => Task.FromResult(authToken), progress, ct);

    /// <summary>
    /// Télécharge l'archive du manifeste, en reprenant un fichier partiel quand
    /// le serveur l'accepte, et signale la progression.
    /// </summary>
    private async Task DownloadFileAsync(ReleaseInfo manifest, string authToken, string chemin,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Resumption starts from the size of any partial file already at the target path.
        long dejaRecu = File.Exists(chemin) ? new FileInfo(chemin).Length : 0L;
        // A partial file as large as or larger than the expected size cannot be resumed, so it is
        // deleted and the download restarts at zero; with SizeBytes 0 any existing file is deleted
        // too.
        if (dejaRecu >= manifest.SizeBytes)
        {
            File.Delete(chemin);
            dejaRecu = 0L;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get,
            StringTable.GetString4013() + Uri.EscapeDataString(manifest.Filename));
        req.Headers.Authorization = new AuthenticationHeaderValue(StringTable.SchemaDAutorisation(), authToken);
        // Open-ended range from the first missing byte, e.g. bytes=4096- for a 4096-byte partial
        // file.
        if (dejaRecu > 0L) req.Headers.Range = new RangeHeaderValue(dejaRecu, null);

        // This timer starts now and is not reset, so it bounds only the wait for response headers;
        // the copy below enforces inactivity itself with the same limit.
        using var inactivite = new CancellationTokenSource(DelaiDInactivite, Horloge);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(inactivite.Token, ct);
        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Without a caller cancellation only the inactivity timer can cancel here, so this is
            // reported as a stalled transfer with zero bytes moved.
            throw new StalledTransferException(DelaiDInactivite, 0L, ex);
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read with the caller's token, outside the inactivity timer.
                var body = await ReadSummaryAsync(resp.Content, ct).ConfigureAwait(false);
                throw new HttpRequestException(
                    $"{StringTable.GetString4014()}{(int)resp.StatusCode}{StringTable.SeparateurDErreur()}{body}",
                    null, resp.StatusCode);
            }

            // Appending is used only for a 206 reply to a ranged request; a 200 reply carries the
            // whole file, so the partial file is overwritten from the start by File.Create.
            bool reprise = resp.StatusCode == HttpStatusCode.PartialContent && dejaRecu > 0L;
            long total = manifest.SizeBytes;
            long octetsDeDepart = reprise ? dejaRecu : 0L;
            int dernierPourcentage = -1;
            long dernierRapport = 0L;

            void Signaler(long copies)
            {
                if (progress is null) return;
                long recus = octetsDeDepart + copies;
                // Percentage of the whole file, counting bytes already on disk. Example: total
                // 1000, 400 resumed and 150 copied gives 550 received and 55 percent; an unknown
                // total gives -1.
                int pourcentage = total > 0L ? (int)(recus * 100L / total) : -1;
                // Reports when the percentage changes, on every call when the total is unknown, or
                // once ProgressReportInterval has passed since the last report, so a slow download
                // still shows activity.
                if (pourcentage != dernierPourcentage || pourcentage < 0
                    || Horloge.GetElapsedTime(dernierRapport) >= ProgressReportInterval)
                {
                    dernierPourcentage = pourcentage;
                    dernierRapport = Horloge.GetTimestamp();
                    progress.Report(new DownloadProgress(recus, total));
                }
            }

            var flux = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (flux)
            {
                var fichier = reprise
                    ? new FileStream(chemin, FileMode.Append, FileAccess.Write)
                    : File.Create(chemin);
                await using (fichier)
                {
                    // Both trackers are reset just before copying, so the first callback reports
                    // and the interval counts from the start of the copy.
                    dernierPourcentage = -1;
                    dernierRapport = Horloge.GetTimestamp();
                    // Bytes still expected from this response, e.g. 1000 total with 400 resumed
                    // gives 600; null when the manifest gives no positive size.
                    long? attendus = total <= 0L ? null : total - octetsDeDepart;
                    long copies = await StreamCopier.CopyAsync(flux, fichier, DelaiDInactivite, attendus,
                        Signaler, Horloge, ct).ConfigureAwait(false);
                    // A final report is sent after the copy regardless of the throttle, so
                    // observers see the end count.
                    progress?.Report(new DownloadProgress(octetsDeDepart + copies, total));
                }
            }
        }
    }

    public void InstallArchive(string archivePath, ReleaseInfo manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        GameRoot racine = Dossier.RequireUsableRoot();
        string jeu = racine.Jeu;
        string extraction = racine.Extraction;
        // Deletion helper shared with the replacement step; it deletes by file name under the root
        // and waits with Patienter between attempts.
        Func<string, DeletionReport> effacer = chemin =>
            CleanupService.Effacer(racine, Path.GetFileName(chemin), Patienter, Disque);
        // RollBackInstall runs first, then any leftover staging folder is cleared; a refused
        // deletion stops the install with RefusalException.
        RollBackInstall();
        SupprimerOuRefuser(effacer, extraction);
        // The path-length check applies only to a root the user chose.
        if (racine.Sorte == SorteDeRacine.Choisie)
        {
            VerifierLongueurDesChemins(archivePath, jeu);
        }
        // Free space at the root path is checked against the archive's total uncompressed size
        // before anything is extracted.
        DiskSpaceProbe.ExigerEspaceLibre(racine.Chemin, TailleDecompressee(archivePath), MesurerEspaceLibre);
        Directory.CreateDirectory(extraction);
        try
        {
            // On any failure during extraction or the swap, the staging folder is cleaned up and
            // the original exception is rethrown.
            ExtraireEtRemplacer(archivePath, manifest, racine, effacer);
        }
        catch
        {
            NettoyerLExtraction(racine);
            throw;
        }
        // After success, managed archive files under the current root are reclaimed with nothing
        // spared and no cancel check.
        GameRoot? actuelle = Dossier.GetRoot();
        if (actuelle is not null)
        {
            RecupererEspaceSous(actuelle, null, null);
        }
    }

    private void ExtraireEtRemplacer(string archivePath, ReleaseInfo manifest, GameRoot racine,
        Func<string, DeletionReport> effacer)
    {
        string jeu = racine.Jeu;
        string extraction = racine.Extraction;
        string ancienne = racine.Ancienne;
        // The staging folder was removed and recreated just before, so extraction starts from an
        // empty folder.
        ZipFile.ExtractToDirectory(archivePath, extraction);
        // The manifest's executable path is resolved inside the staging folder; an archive lacking
        // it is deleted and rejected before the game folder is touched.
        string exe = Path.Combine(extraction, manifest.ExecutablePath);
        if (!File.Exists(exe))
        {
            SupprimerOuRefuser(effacer, extraction);
            Logger.Courant.Erreur(
                $"{StringTable.ExecutableAbsentDebut()}{manifest.Version}{StringTable.ExecutableAbsentMilieu()}{manifest.ExecutablePath}{StringTable.ExecutableAbsentFin()}",
                null);
            throw new InvalidDataException(Localizer.Translate(StringTable.CleExecutableAbsent()));
        }
        // The new executable's hash, computed with up to five attempts, is written with the path
        // and version into temporary record files before the swap.
        var traces = EcrireLesTracesEssentielles(manifest, EssayerUnTemps(() => CalculerLaSHA256DuFichier(exe)));
        try
        {
            // The replacer receives a callback that moves the temporary record files into place,
            // so the records advance as part of the folder replacement.
            DirectoryReplacer.Replace(jeu, extraction, ancienne, DeplacerUnDossier, Patienter, effacer,
                () => AvancerLesTracesEssentielles(traces));
        }
        finally
        {
            // Temporary files are removed whatever happens; after a successful move they no longer
            // exist and the delete is skipped.
            foreach (var t in traces) SupprimerSansEchec(t.temporaire);
        }
    }

    /// <summary>
    /// Removes the staging folder, logging failures instead of throwing, so callers inside catch
    /// blocks keep their original exception.
    /// </summary>
    private void NettoyerLExtraction(GameRoot racine)
    {
        try
        {
            if (!Directory.Exists(racine.Extraction)) return;
            DeletionReport bilan = CleanupService.Effacer(racine, StringTable.NomDuDossierDExtraction(), Patienter, Disque);
            if (!bilan.EstEfface)
            {
                Logger.Courant.Erreur(
                    $"{StringTable.StringSlot900()}{StringTable.NomDuDossierDExtraction()}{StringTable.NettoyageIssue()}{bilan.Issue}{StringTable.StringSlot878()}{bilan.Raison}{StringTable.NettoyageFin()}",
                    null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Erreur(StringTable.NettoyageEchoue(), ex);
        }
    }

    private static void SupprimerOuRefuser(Func<string, DeletionReport> effacer, string chemin)
    {
        // Nothing to do when the path exists neither as a folder nor as a file.
        if (!Directory.Exists(chemin) && !File.Exists(chemin)) return;
        DeletionReport bilan = effacer(chemin);
        // A refused deletion becomes RefusalException with DirectoryReplacer's motif and the
        // reported path, or the requested path if none; any other non-erased outcome becomes
        // IOException.
        if (bilan.Issue == IssueDEffacement.Refuse)
        {
            throw new RefusalException(DirectoryReplacer.GetRefusalMotif(bilan), new[] { bilan.Chemin ?? chemin });
        }
        if (!bilan.EstEfface)
        {
            throw new IOException(
                $"{StringTable.StringSlot900()}{Path.GetFileName(chemin)}{StringTable.EffacementIssue()}{bilan.Issue}{StringTable.StringSlot878()}{bilan.Raison}{StringTable.EffacementChemin()}{bilan.Chemin}{StringTable.StringSlot1017()}");
        }
    }

    private static void VerifierLongueurDesChemins(string archivePath, string jeu)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        // An empty archive counts as length 0. Example: a game folder path of 200 characters and a
        // longest entry of 70 gives 271, above 259, so the install is refused.
        int plusLong = archive.Entries.Count == 0 ? 0 : archive.Entries.Max(e => e.FullName.Length);
        if (jeu.Length + 1 + plusLong > MaxZipPathLength)
        {
            // The remaining room reported to the user also subtracts two further folder names with
            // their separators, and is clamped at zero.
            int reste = MaxZipPathLength - 1 - plusLong
                - (1 + StringTable.NomDuDossierDuJeu().Length)
                - (1 + StringTable.CachedString76().Length);
            throw new RefusalException(MotifDeRefus.TropLong,
                new[] { Math.Max(0, reste).ToString(CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>
    /// Gabarit du nom d'un fichier du manifeste : un nom simple, sans séparateur
    /// ni caractère réservé, refusé avant toute jonction.
    /// </summary>
    private static string ControlerNomDeFichierManifeste(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName == "."
            || fileName == StringTable.SegmentParent()
            || fileName.AsSpan().IndexOfAny(CaracteresSpeciaux) >= 0
            || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        {
            Logger.Courant.Erreur("Manifeste refusé : Nom de fichier non pur (" + fileName + StringTable.StringSlot1017(), null);
            throw new AudioStateException(Localizer.Translate(StringTable.CleNomDeFichierRefuse()));
        }
        return fileName;
    }

    private (string temporaire, string cible)[] EcrireLesTracesEssentielles(
        ReleaseInfo manifest, string sha)
    {
        // The array order fixes the later move order: hash, executable path, then version.
        var traces = new[]
        {
            (src: $"{shaFile}{StringTable.SuffixeTemporaire()}", cible: shaFile, valeur: sha),
            (src: $"{exePathFile}{StringTable.SuffixeTemporaire()}", cible: exePathFile, valeur: manifest.ExecutablePath),
            (src: $"{versionFile}{StringTable.SuffixeTemporaire()}", cible: versionFile, valeur: manifest.Version),
        };
        // All three temporary files are written before any is moved, so a failure here leaves the
        // recorded files unchanged.
        foreach (var t in traces) File.WriteAllText(t.src, t.valeur);
        return Array.ConvertAll(traces, t => (t.src, t.cible));
    }

    private void AvancerLesTracesEssentielles(
        (string temporaire, string cible)[] traces)
    {
        // Each move overwrites its target with up to five attempts; an exception stops the loop,
        // so the version file, moved last, advances only if the others did.
        foreach (var t in traces) EssayerUnTemps(() => { File.Move(t.temporaire, t.cible, true); return true; });
    }

    private static string CalculerLaSHA256DuFichier(string fichier)
    {
        using var fluxDeLectureDuFichier = File.OpenRead(fichier);
        // Convert.ToHexString produces uppercase hex; the comparison in VerifyInstalledExecutable
        // ignores case.
        return Convert.ToHexString(SHA256.HashData(fluxDeLectureDuFichier));
    }

    /// <summary>
    /// Rejoue jusqu'à cinq fois une opération sur des fichiers qui échoue sur une
    /// erreur d'entrée-sortie ou un accès refusé passager.
    /// </summary>
    private T EssayerUnTemps<T>(Func<T> essayer)
    {
        // Example: attempts 1 to 4 catch an IO or access error and sleep; the fifth failure is not
        // caught and propagates, so at most four pauses occur. Other exception types propagate at
        // once.
        for (int t = 1; ; t++)
        {
            try
            {
                return essayer();
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && t < 5)
            {
                System.Threading.Thread.Sleep(PauseEntreTentatives);
            }
        }
    }

    /// <summary>
    /// Efface les archives gérées devenues inutiles et renvoie les octets libérés,
    /// ou 0 si le dossier est occupé ou indisponible.
    /// </summary>
    public long ReclaimDiskSpace(string fileName)
    {
        // BeginBusy returns null when the folder is already busy, and the lease is disposed when
        // the block ends.
        using (var bail = Dossier.BeginBusy())
        {
            if (bail is null) return 0;
            GameRoot? racine = Dossier.GetRoot();
            if (racine is null) return 0;
            // Staging leftovers are cleared before archives are counted.
            NettoyerLExtraction(racine);
            // Returns 0 without deleting when MainEstTenue is already true; otherwise MainTenue is
            // checked before each file, so the sweep stops once that flag turns true.
            return Dossier.MainEstTenue ? 0 : RecupererEspaceSous(racine, FichierAEpargner(fileName), MainTenue);
        }
    }

    private string? FichierAEpargner(string fileName)
    {
        try
        {
            // The archive whose version equals the installed one is not spared, since that version
            // is already in place; any other name, a name without a readable version, or an IO or
            // access error while reading the version keeps the file.
            var version = VersionDeLArchive(fileName);
            return version != null && string.Equals(version, LocalVersion, StringComparison.OrdinalIgnoreCase)
                ? null : fileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return fileName;
        }
    }

    private static string? VersionDeLArchive(string? fileName)
    {
        // Only names that pass IsManagedArchiveName yield a version.
        if (fileName is null || !IsManagedArchiveName(fileName)) return null;
        var extension = StringTable.ExtensionDArchive();
        string sansExtension = fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^extension.Length] : fileName;
        // The extension and version suffix are cut off the end, and the version is the text after
        // the first hyphen found past the prefix length, or null when there is none.
        string radical = sansExtension[..^StringTable.SuffixeDeVersion().Length];
        int tiret = radical.IndexOf('-', StringTable.PrefixeDArchive().Length);
        return tiret >= 0 ? radical[(tiret + 1)..] : null;
    }

    private long RecupererEspaceSous(GameRoot racine, string? fichierAEpargner, Func<bool>? annuler = null)
    {
        long total = EspaceDesFichiersDestineAEffacer(racine.Chemin, fichierAEpargner, annuler);
        if (racine.Sorte == SorteDeRacine.Choisie)
        {
            // With a chosen root, the default storage directory is swept as well, with nothing
            // spared.
            total += EspaceDesFichiersDestineAEffacer(storageDirectory, null, annuler);
        }
        if (total > 0)
        {
            // Logged in whole mebibytes by integer division, so 3,000,000 bytes shows as 2.
            Logger.Courant.Info($"{StringTable.EspaceRecupereDebut()}{total / 1048576L}{StringTable.EspaceRecupereFin()}");
        }
        return total;
    }

    private long EspaceDesFichiersDestineAEffacer(string dossier, string? pourSauve, Func<bool>? annuler)
    {
        long total = 0;
        try
        {
            // Only files directly in the folder are listed; subfolders are not searched.
            foreach (var chemin in Directory.EnumerateFiles(dossier))
            {
                // The cancel predicate is checked before each file, so a deletion already begun
                // completes.
                if (annuler?.Invoke() == true) break;
                var nom = Path.GetFileName(chemin);
                if (!IsManagedArchiveName(nom)) continue;
                // The spared name matches with or without the archive extension, ignoring case.
                if (pourSauve is null
                    || (!string.Equals(nom, pourSauve, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(nom, pourSauve + StringTable.ExtensionDArchive(), StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // The size is read before deletion; a file that fails to delete is skipped
                        // and not counted.
                        long taille = new FileInfo(chemin).Length;
                        Disque.EffacerUnFichier(chemin);
                        total += taille;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return total; }
        // An error while listing the folder returns the bytes freed so far instead of throwing.
        return total;
    }

    /// <summary>
    /// Matches only names made entirely of letters, digits, underscores, hyphens and spaces, so any
    /// name containing a dot is not treated as managed.
    /// </summary>
    public static bool IsManagedArchiveName(string fileName) => GabaritNomDArchive.IsMatch(fileName);

    private static long TailleDecompressee(string archivePath)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        long total = 0L;
        // Sums the uncompressed lengths declared in the zip directory without extracting anything.
        foreach (var entree in archive.Entries) total += entree.Length;
        return total;
    }

    public bool RollBackInstall()
    {
        GameRoot? racine = Dossier.GetRoot();
        if (racine is not null)
        {
            // Attempts TryRename between the root's game and Ancienne folders using
            // Directory.Move; with no current root it returns false.
            return DirectoryReplacer.TryRename(racine.Jeu, racine.Ancienne, Directory.Move);
        }
        return false;
    }

    public EtatDuDossier GetDossierState()
    {
        var etat = Dossier.GetState();
        // Rollback is attempted only in the Valide and ParDefaut states, and the folder's Etat is
        // read again afterwards.
        if (etat is EtatDuDossier.Valide or EtatDuDossier.ParDefaut)
        {
            RollBackInstall();
        }
        return Dossier.Etat;
    }

    public (bool, string?) VerifyInstalledExecutable()
    {
        var exe = InstalledExecutablePath;
        if (exe is null)
        {
            return (false, Localizer.Translate(StringTable.CleExecutableIntrouvable()));
        }
        var attendu = InstalledExecutableSha;
        // A missing or empty recorded hash counts as a pass, so installs without that record are
        // not rejected.
        if (string.IsNullOrEmpty(attendu))
        {
            return (true, null);
        }
        using var flux = File.OpenRead(exe);
        using var sha = SHA256.Create();
        var mesure = Convert.ToHexString(sha.ComputeHash(flux));
        // The recorded and measured hex may differ in case, so the comparison ignores case.
        if (string.Equals(attendu, mesure, StringComparison.OrdinalIgnoreCase))
        {
            return (true, null);
        }
        // Both hashes are logged before a failure is returned with a translated message.
        Logger.Courant.Erreur(
            $"{StringTable.EmpreinteDiffereDebut()}{attendu}{StringTable.EmpreinteDiffereMilieu()}{mesure}{StringTable.EmpreinteDiffereFin()}",
            null);
        return (false, Localizer.Translate(StringTable.CleEmpreinteDifferente()));
    }

    /// <summary>
    /// Deletes the file if present and logs IO or access errors instead of throwing, so it can run
    /// in finally blocks.
    /// </summary>
    private static void SupprimerSansEchec(string fichier)
    {
        try
        {
            if (File.Exists(fichier)) File.Delete(fichier);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Erreur(StringTable.StringSlot900() + Path.GetFileName(fichier) + StringTable.SuppressionEchouee(), ex);
        }
    }

    private static async Task<string> CalculerLaSHA256DuFichierAsync(string fichier, CancellationToken ct)
    {
        await using var flux = File.OpenRead(fichier);
        using var sha = SHA256.Create();
        return Convert.ToHexString(await sha.ComputeHashAsync(flux, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Blocking pause used between retries by the deletion and replacement helpers.
    /// </summary>
    private void Patienter() => System.Threading.Thread.Sleep(PauseEntreTentatives);

    /// <summary>
    /// Cancel predicate for archive sweeps, reading Dossier.MainEstTenue on each call.
    /// </summary>
    private bool MainTenue() => Dossier.MainEstTenue;
}
