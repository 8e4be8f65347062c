/*
 * Classifies where the launcher runs by comparing its folder with the personal and relay folders,
 * then chooses the launch target from that result. All comparisons go through SamePath.
 */
using System;
using System.IO;

using RennoNo.Services;

using Resources;

namespace Launcher.Core;

/// <summary>
/// Résout l'emplacement du Launcher hors de toute interface : il compare les deux
/// dossiers canoniques possibles et n'applique comme cible que le Relais.
/// </summary>
public static class LauncherPlacement
{
    public static PlaceDuLauncher ResolvePlacement(string dossierDuLauncher, string dossierPersonnel, string dossierDuRelais)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(dossierDuLauncher,StringTable.LauncherDirectoryParamName());
        System.ArgumentException.ThrowIfNullOrWhiteSpace(dossierPersonnel,StringTable.PersonalDirectoryParamName());
        System.ArgumentException.ThrowIfNullOrWhiteSpace(dossierDuRelais,StringTable.RelayDirectoryParamName());

        // The personal folder is checked first, so if it and the relay folder resolve to the same
        // path, the result is ChezLui, never Relais.
        if (SamePath(dossierDuLauncher, dossierPersonnel))
            return PlaceDuLauncher.ChezLui;

        return SamePath(dossierDuLauncher, dossierDuRelais)
            ? PlaceDuLauncher.Relais
            : PlaceDuLauncher.Ailleurs;
    }

    public static string ResolveLaunchTarget(PlaceDuLauncher place, string phrase)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(phrase,StringTable.PhraseParamName());
        // Only Relais swaps in the fixed relay target. ChezLui and Ailleurs return the phrase
        // unchanged.
        return place == PlaceDuLauncher.Relais ? StringTable.RelayLaunchTarget() : phrase;
    }

    public static bool IsSameInstallPath(string cibleLue, string dossierDuRelais)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(dossierDuRelais,StringTable.RelayDirectoryParamName());
        // A blank or relative stored target returns false instead of throwing, so it is never
        // resolved against the current directory.
        return !string.IsNullOrWhiteSpace(cibleLue)
            && Path.IsPathFullyQualified(cibleLue)
            && SamePath(cibleLue, dossierDuRelais);
    }

    /// <summary>
    /// Both paths are made absolute and lose any trailing separator before an ordinal,
    /// case-insensitive comparison. For example, "dir\Relais\" and "DIR\relais" compare equal.
    /// </summary>
    private static bool SamePath(string chemin, string dossier) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(chemin)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier)),
            StringComparison.OrdinalIgnoreCase);
}
