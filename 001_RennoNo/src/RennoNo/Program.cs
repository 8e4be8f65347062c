/*
 * Starts the launcher in a fixed order: environment preparation, a log file with a crash handler,
 * and the language preference, then two checks that can end the process before any window exists.
 * The installation check may stop startup or leave a notice for the player. The native-component
 * check may continue, relaunch the executable with a marker argument after re-extraction, or show
 * a message box and stop. Only after both pass is the per-installation lock taken. A second copy
 * signals the first and exits, while the first keeps the lock in Instance until the Avalonia
 * lifetime returns and finally disposes it.
 */
using Avalonia;
using Avalonia.Fonts.Inter;
using Avalonia.Controls.ApplicationLifetimes;
using RennoNo.Localization;
using RennoNo.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace RennoNo;

/// <summary>
///   Le point d'entrée du <i>lanceur</i>. Il lit la <c>PreferenceDeLangue</c> avant que l'interface existe,
///   et vérifie les natives avant de montrer le moindre écran.
/// </summary>
internal static class Program
{
    internal const string ArgumentApresReparation = "--natives-reextraites";

    // La serrure de l'installation, pour ce processus-ci.
    internal static global::Launcher.AppShutdownService Instance { get; private set; } = null!;

    // Les natives, vérifiées avant tout écran.
    internal static global::Auth.NativeCheckResult Natives { get; private set; } = null!;

    // Un avis à dire au joueur. Null le plus souvent.
    internal static string? AvisDInstallation { get; private set; }

    /// <summary>
    /// Avalonia's desktop lifetime runs on this thread, and Windows UI and clipboard APIs need it
    /// to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var rattache = global::Launcher.Core.EnvironmentSetup.Prepare();
        // The logger goes into Courant first because every later step, including the crash handler
        // on the next line, writes through it.
        global::Launcher.Logger.Courant = new global::Launcher.Logger(global::Launcher.Logger.GetDefaultPath());
        // It is registered before any check, so a crash during the installation or native checks
        // still reaches the report handler.
        AppDomain.CurrentDomain.UnhandledException += global::Launcher.ReportUploader.CreateUnhandledHandler(global::Launcher.Logger.Courant);
        global::Launcher.Logger.Courant.Log(global::Resources.StringTable.CachedString66() + global::Resources.StringTable.CachedString67() + global::Resources.StringTable.CachedString68()
            + Environment.OSVersion + global::Resources.StringTable.CachedString69() + global::Launcher.LauncherConstants.AppDataFolderName + global::Resources.StringTable.CachedString70());
        // Environment variables are read through the GetEnvironmentVariable delegate, and the
        // resulting warnings are logged together with the result of Prepare.
        global::Launcher.Core.InstallationLogger.LogIntegrityWarnings(rattache, global::Launcher.Core.EnvironmentSetup.CollectWarnings(
            Environment.GetEnvironmentVariable));
        // The preference is set before any window exists, so the message boxes below and the
        // interface use the chosen language.
        var preferenceDeLangue = global::Launcher.LanguageFile.CreateDefault().ReadLanguagePreference();
        global::Localization.Localizer.SetPreference(preferenceDeLangue);
        global::Launcher.Logger.Courant.Log(global::Resources.StringTable.CachedString71() + global::Localization.LanguagePreference.ToCode(preferenceDeLangue)
            + global::Resources.StringTable.CachedString72() + global::Localization.Localizer.Langue + global::Resources.StringTable.CachedString70());

        // Returning here ends Main before the lock is taken, so a blocked installation never holds
        // the lock or opens a window.
        if (!ChezLui(args))
        {
            return;
        }

        // False covers both a relaunch that has already started and a failure already shown to the
        // player.
        if (!NativesVerifiees(args))
        {
            return;
        }

        // Verrou de processus : un seul lanceur par installation.
        var serrure = global::Launcher.AppShutdownService.Acquire(global::Launcher.LauncherConstants.AppDataFolderName);
        // The try starts right after Acquire, so every return inside it, including the second-copy
        // exits, still releases the lock.
        try
        {
            if (!serrure.EstPremiere)
            {
                // Waits up to DelaiDeReponse (3 seconds) for the running launcher to answer; if it
                // does, this copy exits quietly.
                if (serrure.SignalPrimary(DelaiDeReponse))
                { global::Launcher.Logger.Courant.Log(global::Resources.StringTable.CachedString73()); return; }
                // No answer in time: the lock still belongs to the other process, so the player is
                // told instead of getting a second window.
                global::Launcher.Logger.Courant.LogError(global::Resources.StringTable.CachedString74(), null);
                global::Launcher.NativeMessageBox.Show(global::Localization.Localizer.Translate(global::Resources.StringTable.CachedString75()), global::Resources.StringTable.CachedString76());
                return;
            }
            // Only the copy holding the lock gets here, so two launchers never migrate the same
            // folders at once.
            global::Launcher.Core.ProfileFolders.CreateDefault().MigrateLegacyData(global::Launcher.Logger.Courant);

            Instance = serrure;

            // This call blocks until the interface closes, and only then does finally release the
            // lock.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            serrure?.Dispose();
        }
    }

    /// <summary>
    /// As a static readonly field, it is initialized before Main first reads it, even though it is
    /// declared below Main.
    /// </summary>
    private static readonly TimeSpan DelaiDeReponse = TimeSpan.FromSeconds(3);

    /// <summary>
    ///   Vérifie l'installation. Faux si le programme doit s'arrêter là.
    /// </summary>
    private static bool ChezLui(string[] args)
    {
        var chezLui = global::Launcher.InstallationContext.CreateFromProcess();
        // When no installation context exists, startup continues as if the installation were fine.
        if (chezLui == null)
        {
            return true;
        }

        var issue = chezLui.CheckInstallation();
        global::Launcher.Core.InstallationLogger.LogInstallIssue(issue, chezLui.DossierDInstallation);
        // Only blocking issues stop startup; any other issue is logged and passed on to
        // HandleArguments.
        if (global::Launcher.InstallationContext.IsBlockingIssue(issue))
        {
            return false;
        }

        // The folder resolver is passed as a lambda, so it runs only if HandleArguments calls it;
        // the returned string becomes the player notice.
        AvisDInstallation = chezLui.HandleArguments(issue, args,
            () => global::Launcher.InstallationContext.ResolveInstallFolder(global::Launcher.LauncherConstants.AppDataFolderName,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            global::Launcher.Core.ShortcutReader.IsShortcutTo);
        return true;
    }

    /// <summary>
    ///   Les natives - et « vérifiée » si elles sont bonnes, « réextraite » si elles
    ///   manquaient ou mentaient.
    /// </summary>
    private static bool NativesVerifiees(string[] args)
    {
        // The expected natives come from this assembly's manifest, and the path comes from an
        // AppContext value that "as string" turns into null when it is missing or not a string.
        Natives = global::Auth.NativeCheckResult.Verify(global::Auth.NativeCheckResult.ReadManifest(typeof(Program).Assembly),
            AppContext.GetData(global::Resources.StringTable.CachedString77()) as string);
        global::Launcher.Core.InstallationLogger.LogNativeVerification(Natives);
        // Evaluate is told whether this run is itself a relaunch (the marker argument is present)
        // and the executable's folder; it returns the next step and two optional counts.
        var (suite, recue, aPreparer) = Natives.Evaluate(
            Array.IndexOf(args, global::Resources.StringTable.CachedString78()) >= 0,
            Path.GetDirectoryName(Environment.ProcessPath));
        // Any other outcome, and a relaunch that cannot start, falls through to the message box
        // below.
        switch (suite)
        {
            case SuiteDuDemarrage.Poursuivre:
                // The summary is logged only when both counts are present.
                if (recue != null && aPreparer != null)
                { global::Launcher.Core.InstallationLogger.LogSummaryCounts(recue, aPreparer); }
                return true;

            case SuiteDuDemarrage.RelancerApresReparation:
                if (Environment.ProcessPath is { } chemin)
                {
                    try
                    {
                        // The new process gets the marker argument so it knows it follows a
                        // repair; this one then returns false and ends.
                        using var relance = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(chemin)
                        {
                            UseShellExecute = false,
                            ArgumentList = { global::Resources.StringTable.CachedString78() },
                        })!;
                        return false;
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        // A failed start is logged and falls through to the message box, so
                        // startup does not end without a word.
                        global::Launcher.Logger.Courant.Log(global::Resources.StringTable.CachedString79(), e);
                    }
                }
                break;
        }

        // Au moins, le joueur ne restera pas sans explication.
        global::Launcher.NativeMessageBox.Show(global::Localization.Localizer.Translate(global::Resources.StringTable.CachedString80()), global::Resources.StringTable.CachedString76());
        return false;
    }

    /// <summary>
    /// Registers Inter and the launcher's own font collection and sends Avalonia's logs to Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(global::Auth.LauncherFontCollection.Register)
            .LogToTrace();
}
