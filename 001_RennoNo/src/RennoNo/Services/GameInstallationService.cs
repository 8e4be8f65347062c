using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RennoNo.Services;

/// <summary>
/// Télécharge la build du jeu correspondant à la version officielle courante
/// depuis le launcher-api, vérifie son SHA-256 contre le manifest (en plus du
/// manifest lui-même déjà signé), l'extrait dans le dossier d'installation
/// du jeu et expose le chemin de l'exécutable installé.
///
/// Chaîne d'intégrité :
///  1. manifest JSON signé par launcher-api
///  2. vérification signature côté launcher (ManifestVerifier)
///  3. SHA-256 du ZIP vérifié AVANT extraction (manifest.Sha256)
///  4. SHA-256 de l'.exe extrait stocké en sidecar pour contrôle ultérieur
///     (ré-hash du fichier installé vs hash attendu → détecte tout
///      tampering post-install)
/// </summary>
public sealed class GameInstallationService
{
    private readonly HttpClient _http;
    private readonly ManifestVerifier _verifier;
    private readonly string _appDataDir;
    private readonly string _versionFilePath;
    private readonly string _exeFilePath;
    private readonly string _exeShaFilePath;

    public GameInstallationService(HttpClient http, ManifestVerifier verifier)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));

        _appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RennoNo");
        // The directory must exist before any sidecar file (version, exe path, exe hash) is
        // written.
        Directory.CreateDirectory(_appDataDir);
        _versionFilePath = Path.Combine(_appDataDir, "game-version.txt");
        _exeFilePath = Path.Combine(_appDataDir, "game-exe.txt");
        _exeShaFilePath = Path.Combine(_appDataDir, "game-exe-sha.txt");
    }

    /// <summary>
    /// SHA-256 hex stocké au moment de l'installation pour le `.exe` du jeu.
    /// Sert à détecter un éventuel remplacement du binaire après install
    /// (post-install tampering).
    /// </summary>
    public string? InstalledExecutableSha
    {
        get
        {
            if (!File.Exists(_exeShaFilePath)) return null;
            return File.ReadAllText(_exeShaFilePath).Trim();
        }
    }

    public string LocalVersion
    {
        get
        {
            // This sentinel stands in for "no version" whenever the version sidecar is missing.
            if (!File.Exists(_versionFilePath)) return "0.0.0-not-installed";
            return File.ReadAllText(_versionFilePath).Trim();
        }
    }

    /// <summary>
    /// Chemin relatif du <c>.exe</c> tel que déclaré par le manifest
    /// lors de la dernière installation. <c>null</c> si rien d'installé.
    /// </summary>
    public string? InstalledExecutableRelativePath
    {
        get
        {
            if (!File.Exists(_exeFilePath)) return null;
            return File.ReadAllText(_exeFilePath).Trim();
        }
    }

    /// <summary>
    /// Chemin absolu du <c>.exe</c> installé, ou <c>null</c> si rien n'est
    /// installé. Le path est résolu via <see cref="LauncherConfig.ResolveGameExecutablePath"/>.
    /// </summary>
    public string? InstalledExecutablePath
    {
        get
        {
            var relative = InstalledExecutableRelativePath;
            if (relative is null) return null;
            var resolved = LauncherConfig.ResolveGameExecutablePath(relative);
            // A recorded path whose file no longer exists is treated as not installed.
            if (!File.Exists(resolved)) return null;
            return resolved;
        }
    }

    public bool IsGameInstalled => InstalledExecutablePath is not null;

    /// <summary>
    /// Fetch le manifest signé + vérifie sa signature. Lève
    /// <see cref="InvalidOperationException"/> si la signature est manquante
    /// ou invalide (build non-signé, MITM, tampering HTTP).
    /// </summary>
    public async Task<GameManifest> FetchManifestAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/launcher/game-manifest");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException($"GameManifest fetch {(int)resp.StatusCode} : {body}");
        }

        // Lit les BYTES bruts (pas les caractères) pour vérifier la signature
        // sur exactement ce qui a été signé côté serveur.
        var manifestBytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The manifest is parsed here but only returned once the signature over these same bytes
        // checks out, so callers never receive an unverified manifest.
        var manifest = JsonSerializer.Deserialize<GameManifest>(manifestBytes)
            ?? throw new InvalidOperationException("Manifest JSON null");

        // Récupère la signature détachée.
        using var sigReq = new HttpRequestMessage(HttpMethod.Get, "/launcher/game-manifest.sig");
        sigReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var sigResp = await _http.SendAsync(sigReq, ct).ConfigureAwait(false);
        // A missing signature is refused outright rather than treated as optional, so an unsigned
        // build cannot be installed.
        if (!sigResp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Signature manifest indisponible (HTTP {(int)sigResp.StatusCode}). " +
                "Refus : build potentiellement non-signé.");
        }
        var signatureB64 = (await sigResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();

        // Verification runs on the raw response bytes, not on re-serialized JSON, because any
        // change in formatting or key order would break the signature.
        var ok = await _verifier.VerifyAsync(manifestBytes, signatureB64, ct).ConfigureAwait(false);
        if (!ok)
        {
            throw new InvalidOperationException(
                "Signature du manifest INVALIDE. Refus : un attaquant a peut-être forgé un faux manifest.");
        }

        return manifest;
    }

    /// <summary>
    /// Télécharge le ZIP dans AppData, en émettant des events de progression
    /// (bytes reçus / total). Le téléchargement produit un fichier `.partial`
    /// puis le rename en fichier final quand le SHA-256 manifest matche.
    /// </summary>
    public async Task<string> DownloadZipAsync(
        GameManifest manifest,
        string accessToken,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The directory is created again in case it was removed after construction.
        Directory.CreateDirectory(_appDataDir);
        // The download goes to a ".partial" file, so a failed or interrupted transfer never
        // replaces a previously downloaded ZIP under its final name.
        var tmpZipPath = Path.Combine(_appDataDir, manifest.Filename + ".partial");
        var finalZipPath = Path.Combine(_appDataDir, manifest.Filename);

        using var req = new HttpRequestMessage(HttpMethod.Get, $"/launcher/game-download/{Uri.EscapeDataString(manifest.Filename)}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // ResponseHeadersRead streams the body to disk instead of buffering the whole archive in
        // memory.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException($"Download {(int)resp.StatusCode} : {body}");
        }

        long? totalBytes = resp.Content.Headers.ContentLength;
        // Si le serveur n'envoie pas Content-Length, on retombe sur la taille
        // déclarée dans le manifest pour que les events de progression soient
        // toujours corrects.
        totalBytes ??= manifest.SizeBytes;

        long received = 0;
        // 81920 bytes stays under the 85000-byte large object heap threshold and matches the
        // default Stream.CopyTo buffer.
        var buffer = new byte[81920];
        await using (var http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = File.Create(tmpZipPath))
        {
            int read;
            while ((read = await http.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Progress is reported after every chunk, so with 80 KB reads a 100 MB archive
                // yields about 1,280 reports.
                progress?.Report(new DownloadProgress(received, totalBytes.Value));
            }
        }

        // SHA-256 — vérifie contre manifest. Si échec on supprime le .partial
        // sans toucher à l'éventuelle version installée précédente.
        var actualSha = await ComputeSha256Async(tmpZipPath, ct).ConfigureAwait(false);
        // Convert.ToHexString gives uppercase hex, while the manifest may carry lowercase, hence
        // the case-insensitive comparison.
        if (!string.Equals(actualSha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // On a hash mismatch only the partial file is deleted. The installed game and its
            // sidecars stay untouched.
            File.Delete(tmpZipPath);
            throw new InvalidDataException(
                $"SHA-256 mismatch : attendu {manifest.Sha256}, reçu {actualSha}. Fichier corrompu ou MITM.");
        }

        // File.Move without overwrite throws if the target exists, so a leftover ZIP from an
        // earlier download is removed first.
        if (File.Exists(finalZipPath)) File.Delete(finalZipPath);
        File.Move(tmpZipPath, finalZipPath);
        return finalZipPath;
    }

    /// <summary>
    /// Extrait le ZIP dans <see cref="LauncherConfig.GameInstallDir"/> et
    /// sauvegarde la version installée + SHA-256 du <c>.exe</c> extrait
    /// comme sidecars.
    /// </summary>
    public void InstallFromZip(string zipPath, GameManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var installDir = LauncherConfig.GameInstallDir;

        // The whole install directory is wiped so files from an older build cannot linger, and
        // because ExtractToDirectory throws on files that already exist.
        if (Directory.Exists(installDir))
        {
            Directory.Delete(installDir, recursive: true);
        }
        Directory.CreateDirectory(installDir);
        ZipFile.ExtractToDirectory(zipPath, installDir);

        // The sidecars are written only after extraction succeeds. If extraction throws, the
        // install directory is already wiped, so InstalledExecutablePath returns null and
        // IsGameInstalled is false.
        File.WriteAllText(_versionFilePath, manifest.Version);
        File.WriteAllText(_exeFilePath, manifest.ExecutablePath);

        // SHA-256 du `.exe` extrait — stocké pour comparaison ultérieure
        // (détecte un éventuel remplacement attaquant post-install).
        var exeShaPath = Path.Combine(installDir, manifest.ExecutablePath);
        // If the manifest's executable is not in the archive, no hash sidecar is written by this
        // install.
        if (File.Exists(exeShaPath))
        {
            using var stream = File.OpenRead(exeShaPath);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var bytes = sha.ComputeHash(stream);
            var hexSha = Convert.ToHexString(bytes);
            File.WriteAllText(_exeShaFilePath, hexSha);
        }
    }

    /// <summary>
    /// Vérifie que l'<c>.exe</c> installé matche le SHA-256 enregistré au
    /// moment de l'install. Renvoie <c>(true, null)</c> si tout va bien, ou
    /// <c>false</c> avec un message d'erreur sinon. Coûteux (re-SHA tout le
    /// binaire).
    /// </summary>
    public (bool IsOk, string? Reason) VerifyInstalledExecutableIntegrity()
    {
        var exePath = InstalledExecutablePath;
        // Each failure returns a reason string instead of throwing, so the caller can show it to
        // the player.
        if (exePath is null) return (false, "Aucun .exe installé.");

        var expectedSha = InstalledExecutableSha;
        // An empty or missing sidecar is reported as a failure, never as success.
        if (string.IsNullOrEmpty(expectedSha))
            return (false, "Empreinte SHA-256 de l'install introuvable. Réinstalle le jeu via INSTALLER."); // sidecar absent

        // The whole executable is re-read and hashed, so the cost grows with its size.
        using var stream = File.OpenRead(exePath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var actualBytes = sha.ComputeHash(stream);
        var actualHex = Convert.ToHexString(actualBytes);
        if (!string.Equals(expectedSha, actualHex, StringComparison.OrdinalIgnoreCase))
            return (false, $"SHA-256 mismatch : .exe modifié depuis l'install. Attendu {expectedSha[..16]}…, lu {actualHex[..16]}…. Réinstalle le jeu via INSTALLER.");
        return (true, null);
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }
}
