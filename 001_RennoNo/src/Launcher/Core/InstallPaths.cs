/*
 * Immutable record grouping three path strings; instances compare equal when all three strings
 * match.
 */
namespace Launcher.Core;

public sealed record InstallPaths(
    string DossierDeDonnees,
    string RacineActuelle,
    string CheminDuLauncher);
