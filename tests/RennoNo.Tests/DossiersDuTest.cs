// Once for the whole test run, before any test: the program's data and log folders (LocalApplicationData and
// ApplicationData, that is XDG_DATA_HOME and XDG_CONFIG_HOME here) lie in a temporary folder, not the user's own.
// Tests that change a process-wide value run in the ValeursDuProcessus collection, alone, and restore it.
using System.Runtime.CompilerServices;
using Xunit;

namespace RennoNo.Tests;

internal static class DossiersDuTest
{
    [ModuleInitializer]
    internal static void Poser()
    {
        string racine = Directory.CreateTempSubdirectory("RennoNo.Tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(racine, "donnees")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(racine, "config")).FullName);
    }
}

[CollectionDefinition(nameof(ValeursDuProcessus), DisableParallelization = true)]
public class ValeursDuProcessus;
