using System;
using System.Diagnostics;

namespace Localization;

/// <summary>
/// Reconstitue la cadence du balayage depuis les seules lectures d'état : chaque changement
/// d'état compte un passage de tête, et l'écart entre deux passages alimente le plus long échelon.
/// </summary>
public sealed class FrameTracker
{
    private readonly object sync = new();
    private int clockTicks;
    private int lastState = -1;
    private int headChanges;
    private long lastChangeTicks;
    private double maxStepMs;

    /// <summary>
    /// Compte un appel à l'horloge pendant la visite.
    /// </summary>
    public void Increment()
    {
        lock (sync)
        {
            clockTicks++;
        }
    }

    /// <summary>
    /// Observe la tête au tic d'horloge : tout changement d'état compte un passage et prend
    /// l'instant de l'appel comme origine du suivant ; l'état identique ne compte rien.
    /// </summary>
    /// <param name="etat">La lecture de l'état du tableau de bord pour cet appel.</param>
    /// <param name="ticks">L'instant brut de l'appel en ticks.</param>
    public void SetState(int etat, long ticks)
    {
        lock (sync)
        {
            if (etat == lastState)
            {
                return;
            }

            if (headChanges > 0)
            {
                maxStepMs = Math.Max(maxStepMs, Stopwatch.GetElapsedTime(lastChangeTicks, ticks).TotalMilliseconds);
            }

            lastState = etat;
            lastChangeTicks = ticks;
            headChanges++;
        }
    }

    /// <summary>
    /// Restitue l'état de la lecture.
    /// </summary>
    public (int TicsDHorloge, int PassagesDeTete, double EchelonMaxMs) GetStats()
    {
        lock (sync)
        {
            return (clockTicks, headChanges, maxStepMs);
        }
    }
}
