/*
 * Checks for and stages a launcher self-update. CheckAndUpdateAsync fetches the launcher manifest,
 * checks its signature through ManifestVerifier, and compares its version with
 * LauncherConfig.CurrentLauncherVersion. On a difference, it downloads the replacement executable
 * beside the running one and checks its SHA-256 against the manifest. It then writes and starts a
 * batch script that waits for this process to end, moves the new file over the old one and
 * relaunches it. Errors before the download come back as an UpdateCheckResult status, while later
 * I/O and process-path errors can surface as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RennoNo.Services;

/// <summary>Manifest self-update — fetché au boot avant login.</summary>
public sealed record LauncherManifest(
    [property: JsonPropertyName("version")]      string Version,
    [property: JsonPropertyName("sha256")]       string Sha256,
    [property: JsonPropertyName("sizeBytes")]    long SizeBytes,
    [property: JsonPropertyName("releaseNotes")] string ReleaseNotes);

/// <summary>Résultat check update : pas besoin, applicable, ou erreur.</summary>
public sealed record UpdateCheckResult(UpdateStatus Status, string? Error, LauncherManifest? Manifest);

/// <summary>Vérifie manifest launcher publié, diff avec version locale, applique si différent.</summary>
public sealed class LauncherSelfUpdateService
{
    /// <summary>
    /// Every request uses a relative path, so this client needs a BaseAddress pointing at the
    /// launcher CDN.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ManifestVerifier _verifier;

    public LauncherSelfUpdateService(HttpClient http, ManifestVerifier verifier)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    /// <summary>
    /// Fetch manifest + verify signature. Si version differente, download exe.new + verif sha + spawn batch swap + exit.
    /// Le batch attend PID courant, swap fichiers, relance.
    /// </summary>
        public async Task<UpdateCheckResult> CheckAndUpdateAsync(IProgress<string>? status = null, CancellationToken ct = default)
    {
        // 1) Fetch manifest
        byte[] manifestBytes;
        LauncherManifest? manifest;
        try
        {
            status?.Report("Vérification mises à jour…");
            // The raw bytes are kept because the signature is checked over exactly these bytes,
            // not over a re-serialized manifest.
            manifestBytes = await _http.GetByteArrayAsync("/launcher-manifest.json", ct).ConfigureAwait(false);
            manifest      = JsonSerializer.Deserialize<LauncherManifest>(manifestBytes);
        }
        catch (Exception ex)
        {
            // Network errors, non-success HTTP codes and malformed JSON all end up here as
            // CheckFailed, carrying the exception message.
            return new UpdateCheckResult(UpdateStatus.CheckFailed, ex.Message, null);
        }

        // Deserialize yields null for a JSON null literal; a manifest with a blank version is
        // rejected the same way.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            return new UpdateCheckResult(UpdateStatus.CheckFailed, "Manifest invalide", null);

        // 2) Verify signature RSA SHA256 du manifest. NE PAS appliquer update si invalide :
        // un attaquant qui compromet le CDN pourrait sinon servir + un exe avec un sha256
        // qu'il génère lui-même dans le manifest. Refus strict → aucun update appliqué.
        try
        {
            status?.Report("Vérification signature manifest…");
            var sig = await _http.GetStringAsync("/launcher-manifest.json.sig", ct).ConfigureAwait(false);
            // The signature is checked before the version comparison, so even an UpToDate result
            // requires a valid signature.
            var sigOk = await _verifier.VerifyAsync(manifestBytes, sig, ct).ConfigureAwait(false);
            if (!sigOk)
                return new UpdateCheckResult(UpdateStatus.ShaMismatch, "Signature manifest invalide — possible manipulation du CDN. Update refusée.", manifest);
        }
        catch (Exception ex)
        {
            // A missing or unreachable .sig file makes GetStringAsync throw, and that case is
            // reported as ShaMismatch rather than CheckFailed.
            return new UpdateCheckResult(UpdateStatus.ShaMismatch, $"Pas de signature manifest disponible (HTTP {ex.Message}). Update refusée.", manifest);
        }

        // 3) Compare version
        if (string.Equals(manifest.Version, LauncherConfig.CurrentLauncherVersion, StringComparison.Ordinal))
            return new UpdateCheckResult(UpdateStatus.UpToDate, null, manifest);

        // 4) Download new exe to side
        status?.Report($"Mise à jour {manifest.Version} dispo. Téléchargement…");
        var currentExePath = System.Environment.ProcessPath
            ?? throw new InvalidOperationException("Environment.ProcessPath null — peut pas faire de self-update");
        var dir = Path.GetDirectoryName(currentExePath)
            ?? throw new InvalidOperationException("Dossier du launcher introuvable");
        // A running executable cannot be overwritten in place, so the download goes to a side file
        // that the script moves later.
        var newExePath  = Path.Combine(dir, "RennoNo.exe.new");
        var batchPath   = Path.Combine(dir, "update.cmd");

          // ResponseHeadersRead streams the body to disk instead of buffering the whole executable
          // in memory first.
          using (var resp = await _http.GetAsync("/RennoNo.exe", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
          {
              if (!resp.IsSuccessStatusCode)
                  return new UpdateCheckResult(UpdateStatus.DownloadFailed, $"HTTP {(int)resp.StatusCode}", manifest);

              var http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
              await using (http)
              await using (var file = File.Create(newExePath))
              {
                  await http.CopyToAsync(file, ct).ConfigureAwait(false);
              }
          }

        // 5) Verify SHA256 downloaded exe
        var dlSha = await ComputeSha256Async(newExePath, ct).ConfigureAwait(false);
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept a
        // lowercase manifest hash.
        if (!string.Equals(dlSha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Deleting the rejected file leaves no unverified .new file for a later run to pick
            // up.
            File.Delete(newExePath);
            return new UpdateCheckResult(UpdateStatus.ShaMismatch, $"Attendu {manifest.Sha256}, reçu {dlSha}", manifest);
        }

        // 6) Spawn batch swap + exit self
        status?.Report("Lancement de la mise à jour…");
        var pid = System.Environment.ProcessId;
        // The script loops while tasklist output still contains this PID, polling once per second,
        // then waits one more second before the move. If the move fails, it exits and leaves the
        // .new file in place. Otherwise it starts the swapped executable and deletes itself.
        var batchContent = $"""
            @echo off
            :wait
            tasklist /FI "PID eq {pid}" 2>NUL | find "{pid}" >NUL
            if not errorlevel 1 (
                timeout /t 1 /nobreak >nul
                goto wait
            )
            timeout /t 1 /nobreak >nul
            move /Y "{newExePath}" "{currentExePath}"
            if errorlevel 1 (
                echo Failed to swap exe — leaving .new in place
                exit /b 1
            )
            start "" "{currentExePath}"
            (goto) 2>nul & del "%~f0"
            """;
        await File.WriteAllTextAsync(batchPath, batchContent, ct).ConfigureAwait(false);

        // The script runs hidden and is not awaited. Its process handle is discarded, so it
        // outlives this launcher.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{batchPath}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = dir,
        });

        // This method does not terminate the process, so the caller has to exit for the script's
        // wait loop to finish and the swap to happen.
        return new UpdateCheckResult(UpdateStatus.UpdateLaunched, null, manifest);
    }

    /// <summary>
    /// Hashes the file as a stream and returns uppercase hex with no separators, so a 32-byte
    /// digest becomes 64 characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var fs = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }
}
