/*
 * Maps elapsed time onto repeating cycles of length 7 that begin at 0.5, and tests or predicts
 * fixed windows inside each cycle. PhaseInCycle splits elapsed time into cycle index and offset
 * for the window tests, and NextOccurrence projects an offset forward for the Next methods.
 * Elapsed time below 0.5, or NaN, matches no window.
 */
using System;

namespace App.Effects;

public static class CycleTiming
{
    public const double LateOffset = 5.95;
    public const double Tolerance = 0.25;
    public const double Window = 0.45;
    public const double PrimaryOffset = 3.5;
    public const double PrimaryWidth = 1.4;
    public const double SecondaryOffset = 5;
    public const double SecondaryWidth = 0.8;
    public const int CycleCount = 2;

    /// <summary>
    /// Offsets 3.5 to 4.9 map to 0..1. For example, elapsed 4.7 gives offset 4.2 and phase 0.5.
    /// </summary>
    public static double BeatPhase(double écoulé)
    {
        double décalage = PhaseInCycle(écoulé, out _);
        if (double.IsNaN(décalage))
            return -1;

        double phase = (décalage - PrimaryOffset) / PrimaryWidth;
        return phase >= 0 && phase <= 1 ? phase : -1;
    }

    /// <summary>
    /// Fires only in even cycles at offsets 5 to 5.8, and counts them in pairs. Elapsed 19.9 is
    /// cycle 2 at offset 5.4, giving (1, 0.5).
    /// </summary>
    public static (long, double) BeatAndPhase(double écoulé)
    {
        double décalage = PhaseInCycle(écoulé, out long cycle);
        if (double.IsNaN(décalage) || cycle % CycleCount != 0)
            return (0, -1);

        double phase = (décalage - SecondaryOffset) / SecondaryWidth;
        if (!(phase >= 0 && phase <= 1))
            return (0, -1);

        return (cycle / CycleCount, phase);
    }

    public static double NextBeat(double écoulé) => NextOccurrence(écoulé, PrimaryOffset, 1);

    /// <summary>
    /// Its period of 14 and first time of 5.5 land on the windows that BeatAndPhase accepts.
    /// </summary>
    public static double NextCycle(double écoulé) => NextOccurrence(écoulé, SecondaryOffset, CycleCount);

    public static long BeatIndex(double écoulé)
    {
        double décalage = PhaseInCycle(écoulé, out long cycle);
        if (double.IsNaN(décalage))
            return -1;

        double retard = décalage - LateOffset;
        return retard >= 0 && retard <= Tolerance ? cycle : -1;
    }

    public static double NextPulse(double écoulé) => NextOccurrence(écoulé, LateOffset, 1);

    /// <summary>
    /// Elapsed 10 with offset 3.5 gives first 4, then 4 + ceil(6/7)·7 = 11. A time exactly on an
    /// occurrence returns itself.
    /// </summary>
    private static double NextOccurrence(double écoulé, double décalage, int tousLes)
    {
        if (double.IsNaN(écoulé))
            return double.NaN;

        double premier = 0.5 + décalage;
        if (écoulé <= premier)
            return premier;

        double période = tousLes * 7d;
        return premier + Math.Ceiling((écoulé - premier) / période) * période;
    }

    private static double PhaseInCycle(double écoulé, out long cycle)
    {
        cycle = 0;
        if (double.IsNaN(écoulé) || écoulé < 0.5)
            return double.NaN;

        double t = écoulé - 0.5;
        cycle = (long)Math.Floor(t / 7d);
        return t - cycle * 7d;
    }
}
