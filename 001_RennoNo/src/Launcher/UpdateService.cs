/*
 * The launcher's update of itself, the successor of RennoNo/Services/LauncherSelfUpdateService.cs:
 * the same steps (manifest, its signature, version, download, SHA-256), with the signature judged
 * by the pinned KeyRing through SignatureVerifier, the download bounded by StreamCopier, and the
 * swap, relaunch and rollback done by ExecutableReplacer instead of a batch file.
 */
using System.Security.Cryptography;
using Auth;
using Launcher.Core;
using Localization;
using RennoNo.Services;

namespace Launcher;

/// <summary>Vérifie le manifeste publié du launcher et, si la version diffère, remplace l'exécutable et le relance.</summary>
public sealed class UpdateService
{
    /// <summary>Plafond du manifeste téléchargé, en octets.</summary>
    public const int MaxManifestBytes = 65536;

    /// <summary>Fichier du dossier du launcher où un échec de remplacement attend le démarrage suivant.</summary>
    public const string FailureNoteName = "mise-a-jour-echouee.txt";

    private readonly HttpClient _http;
    private readonly KeyRing _cles;

    /// <remarks>Les clés publiées par le serveur (<paramref name="verifier"/>) ne jugent pas le launcher : seul le trousseau épinglé le fait.</remarks>
    public UpdateService(HttpClient http, JwksSignatureVerifier verifier, KeyRing cles)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentNullException.ThrowIfNull(verifier);
        _cles = cles ?? throw new ArgumentNullException(nameof(cles));
    }

    /// <summary>Cède la place d'instance unique au launcher relancé.</summary>
    public Action? LibererLaPlace { get; init; }

    /// <summary>Reprend la place si le launcher relancé n'a pas tenu.</summary>
    public Action? ReprendreLaPlace { get; init; }

    /// <summary>Le dossier de l'exécutable à remplacer ; nul : celui du processus courant.</summary>
    public string? DossierDuLauncher { get; init; }

    private static readonly TimeProvider Horloge = TimeProvider.System;

    /// <summary>Le téléchargement qui ne reçoit plus rien pendant ce délai est abandonné.</summary>
    private static readonly TimeSpan DelaiDInactivite = TimeSpan.FromSeconds(30);

    /// <summary>La variable d'essai qui coupe la mise à jour automatique.</summary>
    public static bool AutoMiseAJourDesactivee =>
        !string.IsNullOrEmpty(TrialVariableValidator.ValidateVariable(VariableDEssai.SansAutoMiseAJour, Environment.GetEnvironmentVariable));

    public static bool Negate(bool valeur) => !valeur;

    /// <summary>Rend, une seule fois, l'échec de remplacement laissé par un démarrage précédent ; nul s'il n'y en a pas.</summary>
    public static string? ConsumeFailureMessage(string dossier)
    {
        string note = Path.Combine(dossier, FailureNoteName);
        if (!File.Exists(note)) return null;
        try
        {
            string message = File.ReadAllText(note);
            File.Delete(note);
            return message;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string Executable => DossierDuLauncher is { } dossier
        ? Path.Combine(dossier, Path.GetFileName(Environment.ProcessPath!))
        : Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath null — pas de mise à jour possible");

    /// <summary>Nettoie les restes d'une mise à jour précédente (copies de l'ancien exécutable).</summary>
    public Task<bool> CheckForUpdateAsync(CancellationToken ct = default)
    {
        string executable = Executable;
        // Une copie de côté n'est jamais le launcher lui-même.
        if (ExecutableReplacer.IsBackupOf(executable, executable)) return Task.FromResult(false);
        return ExecutableReplacer.DeleteBackupsAsync(executable, 3, TimeSpan.FromSeconds(1), Horloge, ct);
    }

    /// <summary>
    /// Manifeste + signature vérifiée par le trousseau épinglé. Si la version diffère : téléchargement,
    /// vérification SHA-256, remplacement et relance (<see cref="UpdateStatus.UpdateLaunched"/> : cette copie doit partir).
    /// </summary>
    public async Task<UpdateResult> ApplyUpdateAsync(IProgress<string>? statut = null, CancellationToken ct = default)
    {
        // 1) Manifeste : les octets bruts sont gardés, la signature porte sur eux.
        byte[] manifestBytes;
        UpdateManifest? manifest;
        try
        {
            manifestBytes = await ContentReader.DownloadBytesAsync(_http, LauncherConstants.ManifestPath, MaxManifestBytes, ct).ConfigureAwait(false);
            manifest = ContentReader.DeserializeJson<UpdateManifest>(manifestBytes);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new UpdateResult(UpdateStatus.CheckFailed, ex.Message, null);
        }

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            return new UpdateResult(UpdateStatus.CheckFailed, "Manifest invalide", null);

        // 2) Signature du manifeste par une clé du trousseau épinglé ; sans elle, aucune mise à jour.
        byte[] signature;
        try
        {
            signature = await ContentReader.DownloadBytesAsync(_http, LauncherConstants.ManifestSignaturePath, SignatureVerifier.MaxPayloadBytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new UpdateResult(UpdateStatus.ShaMismatch, $"Pas de signature manifest disponible ({ex.Message}). Update refusée.", manifest);
        }

        SignatureVerification verification = SignatureVerifier.Verify(manifestBytes, signature, _cles);
        if (!verification.EstValide)
            return new UpdateResult(UpdateStatus.ShaMismatch, $"Signature manifest refusée ({verification.Motif}). Update refusée.", manifest);

        if (!ReleaseKinds.MatchesKind(manifest.Kind, ReleaseKinds.LauncherKind))
            return new UpdateResult(UpdateStatus.CheckFailed, $"Manifest d'un autre logiciel ({manifest.Kind})", manifest);

        // 3) Version
        if (string.Equals(manifest.Version, LauncherConstants.LauncherVersion, StringComparison.Ordinal))
            return new UpdateResult(UpdateStatus.UpToDate, null, manifest);

        // 4) Téléchargement à côté de l'exécutable
        statut?.Report(Localizer.TranslateFormat("msg.miseajour.telechargement", manifest.Version));
        string executable = Executable;
        var remplacant = new ExecutableReplacer(executable, manifest.Sha256)
        {
            LibererLaPlace = LibererLaPlace,
            ReprendreLaPlace = ReprendreLaPlace
        };
        try
        {
            using HttpResponseMessage reponse = await _http.GetAsync(LauncherConstants.LauncherExecutablePath, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
                return new UpdateResult(UpdateStatus.DownloadFailed, $"HTTP {(int)reponse.StatusCode}", manifest);

            Stream flux = await reponse.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (flux)
            await using (FileStream fichier = ExecutableReplacer.CreateFreshFile(remplacant.Nouveau))
            {
                await StreamCopier.CopyAsync(flux, fichier, DelaiDInactivite, manifest.SizeBytes > 0 ? manifest.SizeBytes : null, null, Horloge, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && (ex is HttpRequestException or IOException or UnauthorizedAccessException))
        {
            return new UpdateResult(UpdateStatus.DownloadFailed, ex.Message, manifest);
        }

        // 5) SHA-256 de l'exécutable reçu ; un fichier faux n'est jamais gardé.
        string recu;
        await using (FileStream lecture = File.OpenRead(remplacant.Nouveau))
        {
            recu = Convert.ToHexString(await SHA256.HashDataAsync(lecture, ct).ConfigureAwait(false));
        }
        if (!string.Equals(recu, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(remplacant.Nouveau);
            return new UpdateResult(UpdateStatus.ShaMismatch, $"Attendu {manifest.Sha256}, reçu {recu}", manifest);
        }

        // 6) Remplacement, relance ; l'ancien est remis si la nouvelle version ne tient pas.
        statut?.Report(Localizer.Translate("msg.miseajour.lancement"));
        IssueDuRemplacement issue = await remplacant.ReplaceAsync(ct).ConfigureAwait(false);
        if (issue == IssueDuRemplacement.NouvelleVersionLancee)
            return new UpdateResult(UpdateStatus.UpdateLaunched, null, manifest);

        var echec = new UpdateResult(UpdateStatus.ReplaceFailed, issue.ToString(), manifest);
        try
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(executable)!, FailureNoteName), echec.AvisDuBandeau);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return echec;
    }
}
