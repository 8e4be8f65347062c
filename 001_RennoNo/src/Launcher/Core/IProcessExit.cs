namespace Launcher.Core;

/// <summary>Un processus lancé, observé jusqu'à ce qu'il montre sa fenêtre ou sorte (<c>Buffers.ProcessWrapper</c>).</summary>
public interface IProcessExit : IDisposable
{
    bool EstSortie { get; }
    int CodeDeSortie { get; }
    bool MontreUneFenetre { get; }
}
