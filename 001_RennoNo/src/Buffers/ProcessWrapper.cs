/*
 * Starts an external process and exposes it through IProcessExit, reporting whether it has exited,
 * its exit code and whether it currently shows a main window. The exit and window properties call
 * Refresh before reading, so they reflect the process's present state instead of cached data. On
 * Windows, the new process id is passed to ForegroundPermission.Allow before the wrapper is
 * returned, and Dispose releases the wrapped Process.
 */
namespace Buffers;
using Launcher.Core;
using Resources;

public sealed class ProcessWrapper : IProcessExit, System.IDisposable
{
    private readonly System.Diagnostics.Process _process;
    private ProcessWrapper(System.Diagnostics.Process processus) => _process = processus;

    public bool EstSortie { get { _process.Refresh(); return _process.HasExited; } }
    /// <summary>
    /// Process.ExitCode throws until the process has exited, so callers should check EstSortie
    /// first.
    /// </summary>
    public int CodeDeSortie => _process.ExitCode;
    public bool MontreUneFenetre
    {
        get
        {
            _process.Refresh();
            // If reading HasExited or MainWindowHandle throws InvalidOperationException, the
            // property reports false instead of propagating it.
            try
            {
                return !_process.HasExited && _process.MainWindowHandle != System.IntPtr.Zero;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }
    }
    public static IProcessExit Start(System.Diagnostics.ProcessStartInfo startInfo)
    {
        System.ArgumentNullException.ThrowIfNull(startInfo, StringTable.GetString4068());
        // Process.Start may return null when no new process was started; that case becomes an
        // exception rather than a wrapper around nothing.
        System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new System.InvalidOperationException(StringTable.GetString4069());
        if (System.OperatingSystem.IsWindows())
        {
            Localization.ForegroundPermission.Allow(process.Id);
        }
        return new ProcessWrapper(process);
    }

    public void Dispose() => _process.Dispose();
}
