using System.Runtime.InteropServices;

namespace Localization;

/// <summary>Windows : laisse un processus que le launcher vient de lancer passer sa fenêtre au premier plan.</summary>
public static class bP
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public static void A(int processId) => AllowSetForegroundWindow(processId);
}
