/*
 * Fades a spotlight in and out as an anchor point is set or cleared, and reports when the
 * spotlight needs redrawing. SetAnchor marks a pending change, and Update advances the fade and
 * clears that mark. RefreshRate and SnapToBeat consult the state left by the last Update.
 */
using System;

namespace App.Effects;

public sealed class PointerTracker
{
    public const double SmoothTime = 0.15;
    private const double MaxDelta = 0.1;

    private double niveau;
    private double ancreX;
    private double ancreY;
    private bool ancré;
    private bool modifié;
    private bool reflète;
    private double dernierInstant = double.NaN;

    public void SetAnchor(double? x, double? y)
    {
        if (x is double ax && y is double ay)
        {
            ancreX = ax;
            ancreY = ay;
            ancré = true;
        }
        else
        {
            // The coordinates are kept, so the fade-out stays at the last anchor.
            ancré = false;
        }
        modifié = true;
    }

    public SpotlightState Reset()
    {
        niveau = 0;
        dernierInstant = double.NaN;
        modifié = false;
        reflète = false;
        return SpotlightState.Repos;
    }

    public SpotlightState Update(double maintenant, double reflet)
    {
        // The step is clamped to 0..0.1 and is zero on the first call. At 0.05 per step, the level
        // fills in three steps.
        double pas = double.IsNaN(dernierInstant) ? 0 : Math.Clamp(maintenant - dernierInstant, 0, MaxDelta);
        dernierInstant = maintenant;

        niveau = ancré
            ? Math.Min(1, niveau + pas / SmoothTime)
            : Math.Max(0, niveau - pas / SmoothTime);

        modifié = false;
        reflète = reflet >= 0;
        return new SpotlightState(TitleAnimator.SmoothStep(niveau), ancreX, ancreY, reflet);
    }

    public int RefreshRate(double reflet, bool logiciel)
    {
        bool transition = ancré ? niveau < 1 : niveau > 0;
        bool actif = modifié && (ancré || niveau > 0) || transition || reflet >= 0 || reflète;

        if (!actif)
            return 0;

        return logiciel ? 15 : 30;
    }

    /// <summary>
    /// When idle, waits until the next even-cycle window. At clock 100 with elapsed 20, NextCycle
    /// gives 33.5, so the result is 113.5.
    /// </summary>
    public double SnapToBeat(double maintenant, double écoulé, double reflet, bool logiciel)
    {
        if (RefreshRate(reflet, logiciel) > 0)
            return maintenant;

        if (!double.IsNaN(écoulé))
            return maintenant + (CycleTiming.NextCycle(écoulé) - écoulé);

        return double.PositiveInfinity;
    }
}
