/*
 * Methods take either an exception, logged under a fixed label at Debug, Warn or Error level, or
 * an outcome, written at Info level as text built from the arguments. None keeps state, so calls
 * may come in any order.
 */
namespace Launcher.Core;

/// <summary>
/// Les lignes du journal que l'installation, la mise à jour et les écrans écrivent à propos d'une issue ou
/// d'une exception ; toutes passent par <see cref="Logger.Courant"/>.
/// </summary>
public static class InstallationLogger
{
    /// <summary>
    /// Same Debug level as LogDebug; only the label differs.
    /// </summary>
    public static void LogTrace(Exception exception) => Logger.Courant.Debug("Trace", exception);

    public static void LogDebug(Exception exception) => Logger.Courant.Debug("Exception traitée", exception);

    public static void LogWarning(Exception exception) => Logger.Courant.Warn("Avertissement", exception);

    public static void LogError(Exception exception) => Logger.Courant.Erreur("Erreur", exception);

    /// <summary>
    /// The caller's context replaces the fixed label, at the same Error level as LogError.
    /// </summary>
    public static void LogErrorWithContext(string contexte, Exception exception) => Logger.Courant.Erreur(contexte, exception);

    public static void LogOutcome(bool fait) =>
        Logger.Courant.Info(fait ? "Raccourci du launcher créé." : "Raccourci du launcher non créé.");

    public static void LogStartup() => Logger.Courant.Info("Mise à jour automatique désactivée : démarrage sans vérification.");

    /// <summary>
    /// Each suffix is added only when present: status S, 120 ms, manifest version V and no error
    /// give "Mise à jour du launcher : S en 120 ms (version V)".
    /// </summary>
    public static void LogUpdateStatus(global::Launcher.UpdateResult miseAJour, long millisecondes) =>
        Logger.Courant.Info($"Mise à jour du launcher : {miseAJour.Status} en {millisecondes} ms"
            + (miseAJour.Manifest is { } manifeste ? $" (version {manifeste.Version})" : string.Empty)
            + (miseAJour.Error is { } erreur ? $" : {erreur}" : string.Empty));

    public static void LogFailure(Exception exception) => Logger.Courant.Erreur("Mise à jour du launcher en échec", exception);

    public static void LogIntegrityWarnings(bool rattache, IReadOnlyList<string> avertissements)
    {
        if (rattache)
        {
            // The directory is read when the call runs, not when it was attached.
            Logger.Courant.Info($"Répertoire de travail rattaché au dossier du launcher : {Environment.CurrentDirectory}");
        }
        // Each warning becomes its own Warn entry; an empty list adds nothing.
        foreach (string avertissement in avertissements)
        {
            Logger.Courant.Warn(avertissement);
        }
    }

    public static void LogInstallIssue(RennoNo.Services.IssueDeLInstallation issue, string dossier) =>
        Logger.Courant.Info($"Installation : {issue} (dossier {dossier})");

    public static void LogNativeVerification(global::Auth.NativeCheckResult natives) => Logger.Courant.Info(natives.ToString());

    /// <summary>
    /// A null count interpolates as empty text, leaving a gap before its word.
    /// </summary>
    public static void LogSummaryCounts(int? recues, int? aPreparer) =>
        Logger.Courant.Info($"Natives : {recues} intactes, {aPreparer} à préparer.");
}
