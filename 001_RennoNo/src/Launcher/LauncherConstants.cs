/*
 * Holds the launcher's fixed settings, such as service endpoints, paths, product and version
 * strings, and resolves a few values that environment variables can override. Each Resolve method
 * takes a variable-reading function, and the matching property passes
 * Environment.GetEnvironmentVariable, so callers can supply their own lookup. Values read this way
 * go through TrialVariableValidator. The data-folder and channel values are then filtered to a
 * restricted character set, with a fixed fallback when nothing usable is left.
 */
using Launcher.Core;
using RennoNo.Services;
using System;
using System.IO;
using System.Linq;

namespace Launcher;

public static class LauncherConstants
{
    public const string AuthBaseUrl = "https://auth.game-publisher.example";

    public const string GatewayHost = "gw.game-publisher.example";

    public const int GatewayPort = 7777;

    public const string CdnBaseUrl = "https://cdn.game-publisher.example";

    public const string ManifestPath = "/v2/launcher-manifest.json";

    public const string ManifestSignaturePath = "/v2/launcher-manifest.json.sig";

    public const string LauncherExecutablePath = "/v2/RennoNo.exe";

    public const string PlayersFolderName = "joueurs";

    public const string DiscordInviteUrl = "https://discord.gg/example-invite";

    public const string DiscordHost = "discord.gg";

    public const string WebsiteUrl = "https://game-site.example";

    public const string WebsiteHost = "game-site.example";

    public const string LauncherVersion = "1.0.17";

    public const string ProductName = "RennoNo";

    public const string RefreshTokenFileName = "refresh.dat";

    public const string DefaultChannel = "alpha";

    /// <summary>
    /// Returns true only for a non-null address that passes the HTTPS check and whose host equals
    /// the CDN host, compared without regard to case. Any other host, including a subdomain, gives
    /// false.
    /// </summary>
    public static bool IsTrustedUri(Uri? adresse)
    {
        if (adresse != null && ExternalLinkLauncher.IsSafeHttpsUri(adresse))
        {
            return string.Equals(adresse.Host, "cdn.game-publisher.example", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// This is recomputed from the environment on every access and is not cached.
    /// </summary>
    public static string AppDataFolderName => ResolveDataFolder(Environment.GetEnvironmentVariable);

    public static string ResolveDataFolder(Func<string, string?> lireVariable)
    {
        return SanitizeDataFolder(TrialVariableValidator.ValidateVariable(VariableDEssai.DossierDeDonnees, lireVariable));
    }

    public static string SanitizeDataFolder(string? valeur)
    {
        if (string.IsNullOrWhiteSpace(valeur))
        {
            return "RennoNo";
        }

        // The value is trimmed, and only letters, digits, '-' and '_' are kept. For example, "  my
        // data!  " becomes "mydata". If nothing survives, as with "../..", the fallback name is
        // used.
        string d = new string(valeur.Trim().Where((char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (d.Length != 0)
        {
            return d;
        }

        return "RennoNo";
    }

    public static string GameChannel => ResolveGameChannel(Environment.GetEnvironmentVariable);

    public static string ResolveGameChannel(Func<string, string?> lireVariable)
    {
        return SanitizeGameChannel(TrialVariableValidator.ValidateVariable(VariableDEssai.CanalDuJeu, lireVariable));
    }

    public static string SanitizeGameChannel(string? valeur)
    {
        if (string.IsNullOrWhiteSpace(valeur))
        {
            return "alpha";
        }

        // The value is lowercased and only letters are kept, so "Beta-2" becomes "beta". "123"
        // leaves an empty string and falls back to "alpha", the same value as DefaultChannel.
        string d = new string(valeur.Trim().ToLowerInvariant().Where(char.IsLetter)
            .ToArray());
        if (d.Length != 0)
        {
            return d;
        }

        return "alpha";
    }

    /// <summary>
    /// This overload reads the override from the process environment.
    /// </summary>
    public static string ResolveExecutablePath(string executableRelativePath, string d)
    {
        return ResolveExecutablePath(executableRelativePath, d, ResolveExecutableName(Environment.GetEnvironmentVariable));
    }

    public static string ResolveExecutablePath(string? executableRelativePath, string d, string? surcharge)
    {
        // A non-blank override is returned unchanged and ignores d entirely.
        if (!string.IsNullOrWhiteSpace(surcharge))
        {
            return surcharge;
        }
        if (string.IsNullOrWhiteSpace(executableRelativePath))
        {
            return Path.Combine(d, "RennoNo.exe");
        }
        // If executableRelativePath is rooted, Path.Combine returns it alone and d is dropped.
        return Path.Combine(d, executableRelativePath);
    }

    /// <summary>
    /// The validator's result is returned as is, without the character filtering applied to the
    /// folder and channel values.
    /// </summary>
    public static string ResolveExecutableName(Func<string, string?> lireVariable)
    {
        return TrialVariableValidator.ValidateVariable(VariableDEssai.ExecutableDuJeu, lireVariable);
    }
}
