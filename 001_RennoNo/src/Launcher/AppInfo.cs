using System.Reflection;

namespace Launcher;

/// <summary>La version du launcher, celle que la mise à jour compare au manifeste publié.</summary>
public static class AppInfo
{
    public static string Version() => LauncherConstants.LauncherVersion;

    /// <summary>La version informative de l'assemblage (celle de la compilation) ; à défaut, <see cref="Version"/>.</summary>
    public static string VersionInformelle() =>
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version();
}
