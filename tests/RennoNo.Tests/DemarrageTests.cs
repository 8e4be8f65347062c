/*
 * Exercises the launcher's start-up steps. It covers the native-library check against a manifest
 * embedded in an assembly, the move of profile data from a legacy folder, and the installation
 * check that writes or mends a Start-menu shortcut. It also runs Program.Main as a second copy
 * while the test holds the first copy's lock. Each test works in a fresh temporary folder and
 * deletes it in a finally block. MainDuLauncher also puts back the process-wide values that Main
 * touches: XDG_DATA_HOME, the current logger, the language preference and the working directory.
 */
using Auth;
using Launcher;
using Launcher.Core;
using Localization;
using RennoNo.Localization;
using RennoNo.Services;
using Xunit;

namespace RennoNo.Tests;

// The first copy answers a signal by posting to Avalonia's dispatcher from its channel thread: these tests run
// apart from the headless view tests, whose dispatcher that post would otherwise meet between two tests.
[Collection(nameof(MainDuLauncher))]
public class DemarrageTests
{
    /// <summary>
    /// Walks Evaluate through its three outcomes in order, all on one folder. The first argument is
    /// false on a plain start and true on a start that follows the relaunch, as the test name
    /// reads.
    /// </summary>
    [Fact]
    public void NativesCheck_RelaunchesAfterReextraction_ContinuesWhenIntact_RefusesWhenStillWrongAfterRelaunch()
    {
        // The folder starts empty, so the native the manifest names is absent at first.
        string dossier = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The manifest comes from the test assembly's own resources; it names libessai.so,
            // whose expected content the next asserts show.
            var manifeste = NativeCheckResult.ReadManifest(typeof(DemarrageTests).Assembly);
            string native = Path.Combine(dossier, "libessai.so");

            // A plain start that finds the native missing writes it out and asks for a relaunch;
            // the third item counts what was prepared, here the one file.
            var (suite, _, aPreparer) = NativeCheckResult.Verify(manifeste, dossier).Evaluate(false, null);
            Assert.Equal(SuiteDuDemarrage.RelancerApresReparation, suite);
            Assert.Equal(1, aPreparer);
            Assert.Equal("native d essai\n", File.ReadAllText(native));

            // On the relaunched start the extracted file matches, so the start goes on with
            // nothing more to prepare (third item 0).
            Assert.Equal((SuiteDuDemarrage.Poursuivre, (int?)1, (int?)0), NativeCheckResult.Verify(manifeste, dossier).Evaluate(true, null));

            // Changing the content after extraction makes the file disagree with the manifest.
            File.WriteAllText(native, "autre chose");
            // A start that already follows a relaunch and still sees a mismatch is refused rather
            // than sent round again.
            Assert.Equal(SuiteDuDemarrage.Refuser, NativeCheckResult.Verify(manifeste, dossier).Evaluate(true, null).Suite);

            // Sans dossier donné par l'hôte, les natives se cherchent à côté de l'exécutable.
            Assert.Equal(SuiteDuDemarrage.RelancerApresReparation, NativeCheckResult.Verify(manifeste, null).Evaluate(false, dossier).Suite);
            // Logger's assembly carries no manifest, so there is nothing to check: both counts are
            // null and the start goes on.
            Assert.Equal((SuiteDuDemarrage.Poursuivre, (int?)null, (int?)null),
                NativeCheckResult.Verify(NativeCheckResult.ReadManifest(typeof(Launcher.Logger).Assembly), null).Evaluate(false, dossier));
        }
        finally
        {
            // The recursive delete also removes the extracted native.
            Directory.Delete(dossier, true);
        }
    }

    /// <summary>
    /// A legacy folder holds langue.txt and a jeu folder, and the current root holds only
    /// fenetre.txt. Each holds its own fenetre.txt, so the test can show that lookup prefers the
    /// current root file by file, and that migration copies only what the current root lacks.
    /// </summary>
    [Fact]
    public void LegacyProfileData_IsReadWhereItStillIs_ThenMigratedWithoutOverwritingTheCurrentProfile()
    {
        string racine = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Ancien and Racine are the two folders the test fills; both lie under the temporary
            // root, so nothing of the user's own profile is touched.
            var dossiers = new ProfileFolders(Path.Combine(racine, "local"), "RennoNo", Path.Combine(racine, "itinerant"));
            Directory.CreateDirectory(Path.Combine(dossiers.Ancien, "jeu"));
            File.WriteAllText(Path.Combine(dossiers.Ancien, "langue.txt"), "en");
            File.WriteAllText(Path.Combine(dossiers.Ancien, "fenetre.txt"), "ancienne");
            Directory.CreateDirectory(dossiers.Racine);
            File.WriteAllText(Path.Combine(dossiers.Racine, "fenetre.txt"), "courante");

            // langue.txt exists only in the legacy folder, so lookup falls back there; fenetre.txt
            // exists in the current root, which wins.
            Assert.Equal(dossiers.Ancien, dossiers.ChooseExistingFolder("langue.txt"));
            Assert.Equal(dossiers.Racine, dossiers.ChooseExistingFolder("fenetre.txt"));

            // Logger.Courant receives whatever the migration logs.
            dossiers.MigrateLegacyData(Logger.Courant);
            Assert.Equal("en", File.ReadAllText(Path.Combine(dossiers.Racine, "langue.txt")));
            Assert.True(Directory.Exists(Path.Combine(dossiers.Racine, "jeu")));
            // The current root keeps "courante": migration does not overwrite an existing file,
            // and the legacy copy is left as it was.
            Assert.Equal("courante", File.ReadAllText(Path.Combine(dossiers.Racine, "fenetre.txt")));
            Assert.Equal("ancienne", File.ReadAllText(Path.Combine(dossiers.Ancien, "fenetre.txt")));
            // Once migrated, langue.txt is found in the current root, so lookup no longer falls
            // back.
            Assert.Equal(dossiers.Racine, dossiers.ChooseExistingFolder("langue.txt"));
        }
        finally
        {
            Directory.Delete(racine, true);
        }
    }

    /// <summary>
    /// Covers both sides of the installation check. An unpackaged launcher is not blocked and gets
    /// nothing to do. A packaged launcher running from its install folder writes the Start-menu
    /// shortcut when given the installed argument, and repoints it when given the renamed argument.
    /// </summary>
    [Fact]
    public void InstallationCheck_LetsAnUnpackagedLauncherGoOn_AndAtHomeWritesOrMendsTheStartMenuShortcut()
    {
        string racine = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string dossier = Path.Combine(racine, "installe");
            string menu = Path.Combine(racine, "menu");
            string raccourci = Path.Combine(menu, InstallationContext.ShortcutFileName);
            // Every context gets a name made unique with a fresh GUID in "N" form (32 hex digits,
            // no dashes), so repeated runs cannot collide.
            InstallationContext Contexte(string executable, bool paquet) => new(executable, dossier, "RennoNo.Tests-" + Guid.NewGuid().ToString("N"))
            {
                EstUnPaquet = paquet,
            };

            // An executable outside the install folder and not packaged.
            var pasUnPaquet = Contexte(Path.Combine(racine, "RennoNo.exe"), false);
            Assert.Equal(IssueDeLInstallation.PasUnPaquet, pasUnPaquet.CheckInstallation());
            Assert.False(InstallationContext.IsBlockingIssue(IssueDeLInstallation.PasUnPaquet));
            // Even with the installed argument, HandleArguments returns null for PasUnPaquet:
            // there is nothing for it to do.
            Assert.Null(pasUnPaquet.HandleArguments(IssueDeLInstallation.PasUnPaquet, [InstallationContext.InstalledArgument], () => menu, ShortcutReader.IsShortcutTo));

            // Packaged, and running from the install folder under the game launcher's file name:
            // the check reports ChezLui.
            var chezLui = Contexte(Path.Combine(dossier, InstallationContext.GameLauncherFileName), true);
            IssueDeLInstallation issue = chezLui.CheckInstallation();
            Assert.Equal(IssueDeLInstallation.ChezLui, issue);
            // The menu folder is supplied through a delegate. With the installed argument the call
            // returns a result and writes the shortcut, which must aim at the running executable.
            Assert.NotNull(chezLui.HandleArguments(issue, [InstallationContext.InstalledArgument], () => menu, ShortcutReader.IsShortcutTo));
            Assert.Equal(chezLui.ExecutableCourant, ShortcutReader.LireLaCible(raccourci));

            // Renamed from the relay: a shortcut still aiming at the relay is pointed at this launcher.
            Assert.True(ShortcutReader.IsShortcutTo(raccourci, chezLui.ExecutableDuRelais, "relais"));
            // With the renamed argument the call returns null, yet the shortcut ends up aiming at
            // the current executable, as the next assert checks.
            Assert.Null(chezLui.HandleArguments(issue, [InstallationContext.RenamedArgument], () => menu, ShortcutReader.IsShortcutTo));
            Assert.Equal(chezLui.ExecutableCourant, ShortcutReader.LireLaCible(raccourci));
        }
        finally
        {
            Directory.Delete(racine, true);
        }
    }
}

/// <summary>
/// Program.Main run as a second copy of the launcher (a first one holds the lock), each time in a data folder
/// of its own (XDG_DATA_HOME), one test at a time.
/// </summary>
[CollectionDefinition(nameof(MainDuLauncher), DisableParallelization = true)]
public class MainDuLauncherCollection;

/// <summary>
/// The collection definition turns off parallel runs, so no other test in this collection runs
/// while Main changes process-wide values.
/// </summary>
[Collection(nameof(MainDuLauncher))]
public class MainDuLauncher
{
    [Fact]
    public void Main_WritesItsStartLinesToTheLog()
    {
        CommeSecondeCopie(() =>
        {
            // Main's start lines include the OS version, the installation issue (PasUnPaquet,
            // since the test host is not packaged) and the notice that the program's assembly has
            // no native manifest.
            string journal = File.ReadAllText(Logger.GetDefaultPath());
            Assert.Contains(Environment.OSVersion.ToString(), journal);
            Assert.Contains("Installation : PasUnPaquet", journal);
            Assert.Contains("Natives : aucun manifeste.", journal);
        });
    }

    [Fact]
    public void Main_ServesTheLanguagePreferenceReadAtStart()
    {
        CommeSecondeCopie(() =>
        {
            // Main read the preference written just before it ran; Localizer serves both the
            // preference and its language code.
            Assert.Equal(PreferenceDeLangue.Anglais, Localizer.Preference);
            Assert.Equal(LanguagePreference.EnglishCode, Localizer.Langue);
        }, PreferenceDeLangue.Anglais);
    }

    /// <summary>
    /// Optionally writes a language preference, then holds the application's lock as the first
    /// copy. Main runs with no arguments while the lock is held, and the lock is released before
    /// verifier runs, so the checks see what Main left behind.
    /// </summary>
    private static void CommeSecondeCopie(Action verifier, PreferenceDeLangue? preference = null)
    {
        DansUnDossierDeDonnees(() =>
        {
            if (preference is { } p)
            {
                // The default language file is resolved after XDG_DATA_HOME has been pointed at
                // the fresh folder, so the write lands there; true means it succeeded.
                Assert.True(LanguageFile.CreateDefault().WriteLanguagePreference(p));
            }
            // The using block releases the lock even if Main throws.
            using (var premiere = AppShutdownService.Acquire(LauncherConstants.AppDataFolderName))
            {
                Program.Main([]);
            }
            verifier();
        });
    }

    /// <summary>
    /// Saves every process-wide value the action may change, points XDG_DATA_HOME at a fresh
    /// folder, and restores everything in finally. A failing action therefore still leaves the
    /// process as it was for the next test.
    /// </summary>
    private static void DansUnDossierDeDonnees(Action action)
    {
        string donnees = Directory.CreateTempSubdirectory().FullName;
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Logger journalAvant = Logger.Courant;
        PreferenceDeLangue preferenceAvant = Localizer.Preference;
        // The working directory is saved so that any change made during the action is undone
        // afterwards.
        string dossierAvant = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", donnees);
        try
        {
            action();
        }
        finally
        {
            // If the variable was unset before, passing null removes it again rather than leaving
            // it set to an empty value.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            Logger.Courant = journalAvant;
            Localizer.SetPreference(preferenceAvant);
            Environment.CurrentDirectory = dossierAvant;
            // The folder is deleted last, after nothing points at it any more.
            Directory.Delete(donnees, true);
        }
    }
}
