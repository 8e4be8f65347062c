using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Launcher.Core;

/// <summary>
/// Ouvre un dossier du poste dans son explorateur, par la fenêtre principale.
/// </summary>
public static class FolderOpener
{
    /// <summary>Faux quand le dossier n'existe pas, sans fenêtre, ou quand le poste refuse.</summary>
    public static async Task<bool> OpenFolder(string dossier)
    {
        if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)
            || Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } fenetre })
        {
            return false;
        }

        try
        {
            return await fenetre.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(dossier)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Warn(ex.Message, ex);
            return false;
        }
    }

    /// <inheritdoc cref="OpenFolder"/>
    public static Task<bool> OpenAsync(string dossier) => OpenFolder(dossier);
}
