/*
 * Tracks whether a game started from a given path is still running, and can ask it to close.
 * Launch records the path, sets the running flag and starts a polling loop tagged with a fresh
 * generation number. A later Launch or a successful close increments that counter, so older loops
 * stop at their next check. Closing first asks each matching process to close its main window,
 * then kills any that remain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core;

public sealed class GameMonitor
{
  public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds( 2 );
  public static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds( 5 );

  private readonly Func<string, bool> verifierOuverture;
  private readonly Func<string, Task<bool>> fermerJeu;
  private readonly TimeProvider horlogeSurveillance;
  /// <summary>
  /// Incremented by Launch and by a successful close. A polling loop whose token no longer equals
  /// it exits without touching the running flag.
  /// </summary>
  private int generation;
  private volatile bool enJeu;
  private volatile string? cheminSurveille;

  public GameMonitor(
    Func<string, bool>? estOuvert = null,
    TimeProvider? horloge = null,
    Func<string, Task<bool>>? fermer = null )
  {
    verifierOuverture = estOuvert ?? new Func<string, bool>( IsProcessRunning );
    fermerJeu = fermer ?? new Func<string, Task<bool>>( CloseProcessAsync );
    horlogeSurveillance = horloge ?? TimeProvider.System;
  }

  public bool IsRunning => enJeu;

  public event EventHandler? Change;

  public void Launch( string chemin )
  {
    ArgumentException.ThrowIfNullOrEmpty( chemin,
      Resources.StringTable.NO() );
    // Taking a new token before the loop starts makes any loop from an earlier launch stale, so
    // only this loop can report the game as closed.
    int jeton = Interlocked.Increment( ref generation );
    cheminSurveille = chemin;
    SetRunning( true );
    // Not awaited: the loop runs on its own and reaches callers only through SetRunning and the
    // Change event.
    MonitorAsync( chemin, jeton );
  }

  public async Task<bool> CloseGameAsync()
  {
    // When the flag is already false, or no path was ever recorded, there is nothing to close, and
    // both cases count as success.
    if( !enJeu ) {
      return true;
    }

    string? chemin = cheminSurveille;
    if( chemin is null ) {
      return true;
    }

    bool ferme;
    try {
      ferme = await fermerJeu( chemin ).ConfigureAwait( true );
    } catch( Exception erreur ) {
      // Une demande de fermeture en échec laisse le jeu intact, mais
      // ne doit pas figer l'interface.
      Logger.Courant.Signaler( Resources.StringTable.GetString4084(),
        erreur );
      ferme = false;
    }
    if( ferme ) {
      // Bumping the generation stops the polling loop, so it cannot later publish a state for a
      // game already reported as closed.
      Interlocked.Increment( ref generation );
      SetRunning( false );
    }
    return ferme;
  }

  public static bool CloseProcesses( string chemin, TimeSpan delai )
  {
    ArgumentException.ThrowIfNullOrEmpty( chemin,
      Resources.StringTable.NO() );
    List<Process> processus = FindProcesses( chemin );
    try {
      foreach( Process courant in processus ) {
        try {
          courant.CloseMainWindow();
        } catch( InvalidOperationException ) {
        }
      }
      // All processes share one deadline. With a 5 s delay, if the first process takes 3 s to
      // exit, the second gets 2 s; once the budget is spent, the rest get zero and go straight to
      // Kill.
      Stopwatch chrono = Stopwatch.StartNew();
      bool tousFermes = true;
      foreach( Process courant in processus ) {
        TimeSpan restant = delai - chrono.Elapsed;
        if( !TryWaitForExit( courant, restant > TimeSpan.Zero ? restant : TimeSpan.Zero ) ) {
          try {
            // Kill errors are ignored here; the following wait of up to 2 s decides whether this
            // process counts as closed.
            courant.Kill();
          } catch( Exception erreur ) when(
            erreur is Win32Exception or InvalidOperationException
            or NotSupportedException ) {
          }
          tousFermes &= TryWaitForExit( courant, TimeSpan.FromSeconds( 2 ) );
        }
      }
      return tousFermes;
    } finally {
      foreach( Process courant in processus ) {
        courant.Dispose();
      }
    }
  }

  public static bool IsProcessRunning( string chemin )
  {
    ArgumentException.ThrowIfNullOrEmpty( chemin,
      Resources.StringTable.NO() );
    List<Process> processus = FindProcesses( chemin );
    foreach( Process courant in processus ) {
      courant.Dispose();
    }
    return processus.Count > 0;
  }

  private static Task<bool> CloseProcessAsync( string chemin )
  {
    return Task.Run( () => CloseProcesses( chemin, CloseTimeout ) );
  }

  /// <summary>
  /// Candidates are found by file name without extension, then kept only if their main module's
  /// full path equals the requested one, ignoring case. A process whose module cannot be read is
  /// skipped. The caller must dispose the kept processes; the others are disposed here.
  /// </summary>
  private static List<Process> FindProcesses( string chemin )
  {
    string cheminComplet = Path.GetFullPath( chemin );
    List<Process> trouves = [];
    foreach( Process courant in Process.GetProcessesByName(
      Path.GetFileNameWithoutExtension( chemin ) ) ) {
      try {
        string? fichier = courant.MainModule?.FileName;
        if( fichier is not null && string.Equals( Path.GetFullPath( fichier ), cheminComplet,
          StringComparison.OrdinalIgnoreCase ) ) {
          trouves.Add( courant );
          continue;
        }
      } catch( Exception erreur ) when( erreur is Win32Exception
        or InvalidOperationException or NotSupportedException ) {
      }
      courant.Dispose();
    }
    return trouves;
  }

  private static bool TryWaitForExit( Process processus, TimeSpan delai )
  {
    try {
      return processus.WaitForExit( delai );
    } catch( Exception erreur ) when(
      erreur is Win32Exception or InvalidOperationException ) {
      // A process that can no longer be queried is treated as exited.
      return true;
    }
  }

  /// <summary>Publie l'état seulement après la relecture du fait réel.</summary>
  private async Task MonitorAsync( string chemin,
    int jeton )
  {
    while( Volatile.Read( ref generation ) == jeton ) {
      // The token is checked after the delay and again after the check, since Launch or
      // CloseGameAsync may have run in between. ConfigureAwait(true) resumes on the captured
      // context, so SetRunning and the Change handlers run there.
      await Task.Delay( PollInterval, horlogeSurveillance ).ConfigureAwait( true );
      if( Volatile.Read( ref generation ) != jeton ) {
        return;
      }

      bool ouvert;
      try {
        // The check runs on the thread pool. If it throws, the game is treated as closed and the
        // loop ends.
        ouvert = await Task.Run( () => verifierOuverture( chemin ) ).ConfigureAwait( true );
      } catch( Exception erreur ) {
        Logger.Courant.Signaler( Resources.StringTable.GetString4085(), erreur );
        ouvert = false;
      }
      if( Volatile.Read( ref generation ) != jeton ) {
        return;
      }
      if( !ouvert ) {
        SetRunning( false );
        return;
      }
    }
  }

  private void SetRunning( bool valeur )
  {
    // Setting the same value again raises no event, so repeated calls are harmless.
    if( enJeu == valeur ) {
      return;
    }
    enJeu = valeur;
    Change?.Invoke( this, EventArgs.Empty );
  }
}
