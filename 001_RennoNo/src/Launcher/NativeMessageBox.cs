using System;
using System.Runtime.InteropServices;

namespace Launcher;

/// <summary>
/// Boîte de message native, affichée seulement sous Windows.
/// </summary>
public static class NativeMessageBox
{
    private const uint MB_OK = 0u;
    private const uint MB_ICONWARNING = 48u;
    private const uint MB_SETFOREGROUND = 65536u;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint fenetre, string texte, string titre, uint type);

    /// <summary>Affiche un avertissement au premier plan ; sans effet hors de Windows.</summary>
    public static void Show(string texte, string titre)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        MessageBoxW(IntPtr.Zero, texte, titre, MB_OK | MB_ICONWARNING | MB_SETFOREGROUND);
    }
}
