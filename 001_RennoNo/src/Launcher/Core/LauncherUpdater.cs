using System.Diagnostics;

using Localization;

using Resources;

namespace Launcher.Core;

/// <summary>
/// Le clic « Mettre à jour » du Launcher.
/// </summary>
public sealed class LauncherUpdater
{
    private readonly GameInstaller installation;
    private readonly UpdateService autoMiseAJour;
    private readonly System.Func<bool> autoMiseAJourDesactivee;
    private System.Threading.Tasks.Task nettoyage = System.Threading.Tasks.Task.CompletedTask;

    /// <param name="autoMiseAJourDesactivee">
    /// Le signal qui coupe la mise à jour auto, interrogé à chaque clic (et non vu une fois au
    /// démarrage). Absent, c'est celui du service de mise à jour.
    /// </param>
    public LauncherUpdater(GameInstaller installation, UpdateService autoMiseAJour, System.Func<bool>? autoMiseAJourDesactivee = null)
    {
        this.installation = installation ?? throw new System.ArgumentNullException(StringTable.StringSlot1042());
        this.autoMiseAJour = autoMiseAJour ?? throw new System.ArgumentNullException(StringTable.AutoUpdateParamName());
        this.autoMiseAJourDesactivee = autoMiseAJourDesactivee ?? (() => UpdateService.AutoMiseAJourDesactivee);
    }

    /// <summary>
    /// La tâche de nettoyage lancée par le dernier clic.
    /// </summary>
    public System.Threading.Tasks.Task NettoyageEnCours
    {
        get => nettoyage;
        private set => nettoyage=value;
    }

    /// <summary>
    /// Lance le nettoyage, puis applique la mise à jour via
    /// <see cref="UpdateService.ApplyUpdateAsync(System.IProgress{string}?,System.Threading.CancellationToken)"/>,
    /// sauf si elle est coupée. Hors annulation, un échec de la mise à jour ne jette pas : il est rendu dans le bilan.
    /// </summary>
    /// <remarks>
    /// Le bilan porte aussi l'échec d'une mise à jour précédente, s'il en reste un.
    /// </remarks>
    public async System.Threading.Tasks.Task<UpdateResult> UpdateAsync(System.IProgress<string>? statut, System.Threading.CancellationToken cancellationToken = default)
    {
        Stopwatch chrono = Stopwatch.StartNew();
        string dossier = autoMiseAJour.DossierDuLauncher ?? System.IO.Path.GetDirectoryName(System.Environment.ProcessPath)!;
        string echecPrecedent = UpdateService.ConsumeFailureMessage(dossier);
        nettoyage = autoMiseAJour.CheckForUpdateAsync(cancellationToken);

        installation.RollBackInstall();
        installation.Dossier.Refresh();

        if (!UpdateService.Negate(autoMiseAJourDesactivee()))
        {
            InstallationLogger.LogStartup();
            return new UpdateResult(echecPrecedent, null, null);
        }

        statut?.Report(Localizer.Translate(StringTable.UpdateStatusKey()));

        try
        {
            global::Launcher.UpdateResult miseAJour = await autoMiseAJour.ApplyUpdateAsync(statut,cancellationToken).ConfigureAwait(false);
            InstallationLogger.LogUpdateStatus(miseAJour, chrono.ElapsedMilliseconds);
            return new UpdateResult(echecPrecedent, miseAJour, null);
        }
        catch (System.Exception erreur) when (!cancellationToken.IsCancellationRequested)
        {
            InstallationLogger.LogFailure(erreur);
            return new UpdateResult(echecPrecedent, null, erreur);
        }
    }
}
