using Localization;
using Resources;

namespace Launcher;

/// <summary>
/// L'installation complète : manifeste signé, téléchargement repris, contrôle de l'archive
/// contre le manifeste, puis extraction et traces de version.
/// </summary>
public sealed partial class GameInstaller
{
    /// <summary>
    /// Installe ou met à jour le jeu et rend le manifeste installé. <paramref name="jeton"/> donne
    /// un jeton d'accès frais à chaque requête.
    /// </summary>
    public async Task<ReleaseInfo> InstallOrUpdateAsync(Func<CancellationToken, Task<string>> jeton,
        IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jeton);
        var manifest = await FetchManifestAsync(await jeton(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        var archive = await DownloadWithSourceAsync(manifest, jeton, progress, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        await Task.Run(() => InstallArchive(archive, manifest), ct).ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Télécharge l'archive du manifeste sous la racine du jeu, reprend un transfert coupé là où il
    /// s'est arrêté, puis n'accepte le fichier que si sa taille et son SHA-256 sont ceux du
    /// manifeste. Rend le chemin de l'archive.
    /// </summary>
    public async Task<string> DownloadWithSourceAsync(ReleaseInfo manifest, Func<CancellationToken, Task<string>> jeton,
        IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(jeton);
        var nom = ControlerNomDeFichierManifeste(manifest.Filename);
        var racine = Dossier.RequireUsableRoot();
        DiskSpaceProbe.ExigerEspaceLibre(racine.Chemin, manifest.SizeBytes, MesurerEspaceLibre);
        var chemin = Path.Combine(racine.Chemin, nom);

        for (var essai = 0; ; essai++)
        {
            try
            {
                await DownloadFileAsync(manifest, await jeton(ct).ConfigureAwait(false), chemin, progress, ct).ConfigureAwait(false);
                break;
            }
            catch (Exception ex) when (essai < ReprisesAutomatiques && !ct.IsCancellationRequested
                && StreamCopier.IsTransientFailure(ex))
            {
                // Le fichier partiel reste : la reprise demande la suite (Range).
                Logger.Courant.Warn($"{ex.Message} ({essai + 1}/{ReprisesAutomatiques})", ex);
                await Task.Delay(PauseAvantReprise, Horloge, ct).ConfigureAwait(false);
            }
        }

        var taille = new FileInfo(chemin).Length;
        var empreinte = taille == manifest.SizeBytes
            ? await CalculerLaSHA256DuFichierAsync(chemin, ct).ConfigureAwait(false)
            : null;
        if (empreinte is null || !string.Equals(empreinte, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Courant.Erreur(
                $"{manifest.Filename}: {taille}/{manifest.SizeBytes}, {empreinte ?? "-"}/{manifest.Sha256}", null);
            SupprimerSansEchec(chemin);
            throw new InvalidDataException(Localizer.Translate(StringTable.CleEmpreinteDifferente()));
        }
        return chemin;
    }
}
