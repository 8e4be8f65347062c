using System.Runtime.InteropServices;

namespace Localization;

/// <summary>Windows : laisse un processus que le launcher vient de lancer passer sa fenêtre au premier plan.</summary>
public static class ForegroundPermission
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public static void Allow(int processId) => AllowSetForegroundWindow(processId);
}
