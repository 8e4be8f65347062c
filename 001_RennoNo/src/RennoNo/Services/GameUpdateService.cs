using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace RennoNo.Services;

/// <summary>
/// Progression téléchargement jeu — Ratio [0,1] sur valeurs absolues bytes.
/// </summary>
public readonly record struct DownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// A zero or negative total gives 0 rather than dividing by zero; BytesReceived above
    /// TotalBytes yields a ratio over 1.
    /// </summary>
    public double Ratio => TotalBytes <= 0 ? 0 : (double)BytesReceived / TotalBytes;
    /// <summary>
    /// Truncates toward zero, so 999 of 1000 bytes reports 99, not 100.
    /// </summary>
    public int Percent  => (int)(Ratio * 100);
}

/// <summary>
/// Chemins + URLs du launcher.
/// Override chemin EXE via env var MELVATO_GAME_EXE_OVERRIDE (dev pattern).
/// </summary>
public static class LauncherConfig
{
    public const string AuthBaseUrl       = "https://auth.game-host.example";
    public const string WorldAdminBaseUrl = "https://world.game-host.example";
    public const string GatewayHost       = "203.0.113.25";
    public const int    GatewayUdpPort    = 7777;
    /// <summary>CDN du launcher.</summary>
    public const string LauncherCdnBaseUrl = "https://cdn.game-host.example";
    /// <summary>Version locale du launcher, comparée à celle du manifest publié.</summary>
    public const string CurrentLauncherVersion = "1.0.2";

    public const string AppDataFolderName      = "RennoNo";
    public const string RefreshTokenFileName   = "refresh.dat";

    /// <summary>
    /// Recomputed on each access from the per-user local app data folder, e.g.
    /// LocalApplicationData\RennoNo\Game.
    /// </summary>
    public static string GameInstallDir =>
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            AppDataFolderName,
            "Game");

    /// <summary>
    /// Résout le chemin EXE du jeu. Priorité :
    /// 1) env var MELVATO_GAME_EXE_OVERRIDE (dev)
    /// 2) GameInstallDir + executablePath relatif du manifest (prod)
    /// </summary>
    public static string ResolveGameExecutablePath(string executableRelativePath)
    {
        // A non-blank override wins over the manifest path and is returned as given, without
        // joining it to GameInstallDir.
        var envOverride = System.Environment.GetEnvironmentVariable("MELVATO_GAME_EXE_OVERRIDE");
        if (!string.IsNullOrWhiteSpace(envOverride)) return envOverride;

        // Fallback : nom historique « Alho Proto » quand le chemin relatif est vide.
        if (string.IsNullOrWhiteSpace(executableRelativePath))
            return Path.Combine(GameInstallDir, "Alho Proto.exe");

        // If executableRelativePath is rooted, Path.Combine returns it unchanged and
        // GameInstallDir is dropped.
        return Path.Combine(GameInstallDir, executableRelativePath);
    }
}
