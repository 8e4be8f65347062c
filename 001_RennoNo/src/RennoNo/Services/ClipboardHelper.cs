using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace RennoNo.Services;

/// <summary>Le presse-papiers du poste, par la fenêtre principale.</summary>
public static class ClipboardHelper
{
    /// <summary>Écrit le texte dans le presse-papiers ; faux s'il n'y est pas entré.</summary>
    public static async Task<bool> CopyTextAsync(string texte)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } pressePapiers })
        {
            return false;
        }

        try
        {
            await pressePapiers.SetTextAsync(texte).ConfigureAwait(true);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
