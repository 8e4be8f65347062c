/*
 * Computes per-frame title effect values from the time elapsed since the first animated Evaluate,
 * with a sweep at each beat of a 7-long cycle starting at 0.5. Evaluate advances the eased state
 * (press, presence, pointer, phase, rotation) by a clamped step. It then combines fixed intro
 * curves with the beat-driven sweep, swell and edge mask. RefreshRate and NextWake read flags left
 * by the last Evaluate to decide when frames are needed.
 */
using System;
using RennoNo.Effets;

namespace App.Effects;

public sealed class TitleAnimator
{
    public const double ShimmerDelay = 1.3;
    public const double FirstBeat = 0.5;
    public const double CyclePeriod = 7;
    public const double PulseWidth = 1.5;
    public const double LagTime = 0.18;
    public const double PointerLag = 0.9;
    public const double SwellDuration = 0.45;
    public const double ReboundPeriod = 1.05;
    public const double BreathDelay = 0.4;
    public const double PresenceRiseTime = 0.8;
    public const double BaseIntensity = 0.58;
    public const double WavePeriod = 5.6;
    public const double SmallStep = 0.1;
    public const double PhaseRate = 2.1;
    public const double RotationRate = 1.8;
    public const double IdleOffset = -0.12;
    public const double MaxHold = 1.18;
    public const double EdgeWidth = 0.25;
    public const double EaseTime = 0.15;
    public const double FadeDuration = 0.12;
    public const double MaxPresence = 0.8;
    public const double PresenceFallTime = 0.4;
    public const double Epsilon = 0.0001;
    public const double SheenWeight = 0.22;
    private const double MaxDelta = 0.1;

    private double phase;
    private double rotation;
    private double pressLevel;
    private double pointerPresence;
    private bool swellActive;
    private bool sheenActive;
    /// <summary>
    /// NaN until the first animated Evaluate. It is never reset, so elapsed time also counts any
    /// time spent with Anime off.
    /// </summary>
    private double start = double.NaN;
    private double lastTime = double.NaN;
    private double presence = 1;
    /// <summary>
    /// Kept after the pointer leaves, so the spotlights fade out at its last smoothed position.
    /// </summary>
    private double smoothedPointer = double.NaN;

    public bool Anime { get; set; } = true;
    public bool Logiciel { get; set; }
    public bool Repos { get; set; }
    public RegimeDuTitre Regime { get; set; }
    public bool Lumiere { get; set; }
    public double? Pointeur { get; set; }

    public double Ecoule => !double.IsNaN(lastTime) && !double.IsNaN(start) ? lastTime - start : 0;

    public double Presence => presence;

    private double PresenceVoulue => Repos ? 0 : 1;

    private bool SuiviVif
    {
        get
        {
            if (Pointeur is not double pointeur)
                return pointerPresence > 0;

            return pointerPresence < 1 || double.IsNaN(smoothedPointer) || Math.Abs(pointeur - smoothedPointer) > Epsilon;
        }
    }

    private bool PointeurDomine => Pointeur.HasValue && pointerPresence >= 1;

    public TitleEffects Evaluate(double maintenant)
    {
        // When unanimated, the press level snaps to 0 or 1 with no easing, and the swell and sheen
        // flags are cleared.
        if (!Anime)
        {
            pressLevel = Regime.HasFlag(RegimeDuTitre.JouerPresse) ? 1 : 0;
            lastTime = maintenant;
            swellActive = false;
            sheenActive = false;
            return TitleEffects.Finale with { Plein = (float)pressLevel };
        }

        if (double.IsNaN(start))
        {
            start = maintenant;
            lastTime = maintenant;
        }

        // The first frame gets a zero step. A long gap advances the state by at most 0.1, and a
        // clock going backward advances it by 0.
        double pas = Math.Clamp(maintenant - lastTime, 0, MaxDelta);
        lastTime = maintenant;
        double écoulé = maintenant - start;

        Advance(pas);

        // Software rendering forces presence to 0, which removes the halo, the edge contour and
        // the intensity wave.
        double présence = Logiciel ? 0 : SmoothStep(presence);
        bool erreur = Regime.HasFlag(RegimeDuTitre.Erreur);
        // The halo ramps in from elapsed 0.6 to 1.3. At 0.95 it is 0.4·présence·0.5.
        double halo = erreur ? 0 : 0.4 * présence * Math.Clamp((écoulé - 0.6) / 0.7, 0, 1);

        var (spotX, spotIntensité, retardX, retardIntensité) = Spotlights(écoulé, pas);

        // The contour fades in over 0.5 after ShimmerDelay, dips during each sweep through
        // EdgeMask, and gives way to the pointer as pointer presence rises.
        double contour = erreur
            ? 0
            : 0.8 * présence * Math.Clamp((écoulé - ShimmerDelay) / 0.5, 0, 1) * EdgeMask(écoulé) * (1 - pointerPresence);

        double intensité = BaseIntensity + présence * 0.1 * Math.Sin(2 * Math.PI * écoulé / WavePeriod);
        if (Regime.HasFlag(RegimeDuTitre.JouerSurvole))
            intensité += 0.08;
        intensité = Intro(écoulé, intensité);

        double reflet = Sheen(écoulé);
        intensité += SheenWeight * reflet;
        // Stored so that RefreshRate still reports activity until an Evaluate sees the sheen at
        // zero.
        sheenActive = reflet > 0;

        double éclat = Math.Max(Math.Max(Flash(écoulé), 0.8 * pointerPresence), reflet);
        double gonflement = SwellPhase(écoulé);
        swellActive = gonflement >= 0;

        return new TitleEffects(
            (float)SmoothStep(Math.Clamp((écoulé - FadeDuration) / 0.6, 0, 1)),
            (float)Math.Clamp(intensité, 0, 1),
            (float)spotX,
            (float)spotIntensité,
            (float)retardX,
            (float)retardIntensité,
            (float)halo,
            (float)phase,
            (float)(écoulé % 10000),
            (float)pressLevel,
            (float)Math.Clamp((écoulé - 0.7) / 0.4, 0, 1),
            (float)EaseOut(Math.Clamp(écoulé / EdgeWidth, 0, 1)),
            (float)éclat,
            (float)gonflement,
            (float)(IdleOffset + 1.2999999999999998 * rotation),
            (float)contour,
            (float)reflet);
    }

    /// <summary>
    /// Zero unless Lumiere is on and the title is not hovered. The curve itself comes from
    /// TitleWaveMath.
    /// </summary>
    private double Sheen(double écoulé)
    {
        if (!Lumiere || Regime.HasFlag(RegimeDuTitre.JouerSurvole))
            return 0;

        return TitleWaveMath.GetFadeAlpha(écoulé);
    }

    /// <summary>
    /// Press eases toward its target over EaseTime, so a 0.05 step takes 0 to 0.33. Presence falls
    /// at a rate of 1/0.8 and rises at 1/0.4. Hover or download mode speeds phase and rotation by
    /// PulseWidth.
    /// </summary>
    private void Advance(double pas)
    {
        double pressé = Regime.HasFlag(RegimeDuTitre.JouerPresse) ? 1 : 0;
        pressLevel = pressé > pressLevel
            ? Math.Min(pressé, pressLevel + pas / EaseTime)
            : Math.Max(pressé, pressLevel - pas / EaseTime);

        presence = PresenceVoulue < presence
            ? Math.Max(PresenceVoulue, presence - pas / 0.8)
            : Math.Min(PresenceVoulue, presence + pas / 0.4);

        double vitesse = Regime.HasFlag(RegimeDuTitre.JouerSurvole) || Regime.HasFlag(RegimeDuTitre.Telechargement)
            ? PulseWidth
            : 1;

        phase = (phase + pas * vitesse / PhaseRate) % 1000;
        rotation = (rotation + pas * vitesse / RotationRate) % 1;
    }

    /// <summary>
    /// Returns two sweeps, the second lagging by LagTime, until a pointer takes over. The pointer
    /// is smoothed exponentially, so a 0.05 step closes about 34% of the gap. Once presence is
    /// above 0, both spotlights sit at the smoothed pointer.
    /// </summary>
    private (double, double, double, double) Spotlights(double écoulé, double pas)
    {
        var (x, intensité) = Sweep(écoulé);
        var (retardX, retardIntensité) = Sweep(écoulé - LagTime);

        if (Pointeur is double pointeur)
        {
            smoothedPointer = double.IsNaN(smoothedPointer)
                ? pointeur
                : smoothedPointer + (pointeur - smoothedPointer) * (1 - Math.Exp(-pas / FadeDuration));
            pointerPresence = Math.Min(1, pointerPresence + pas / FadeDuration);
        }
        else
        {
            pointerPresence = Math.Max(0, pointerPresence - pas / FadeDuration);
        }

        if (pointerPresence <= 0 || double.IsNaN(smoothedPointer))
            return (x, intensité, retardX, retardIntensité);

        return (
            smoothedPointer,
            Math.Max(intensité * (1 - pointerPresence), pointerPresence),
            smoothedPointer,
            Math.Max(retardIntensité * (1 - pointerPresence), 0.8 * pointerPresence));
    }

    /// <summary>
    /// The first 2.8 of elapsed time always counts as active. Software rendering gives 15 or 0.
    /// Otherwise the rate is 30 while active or while presence is still moving, 0 once presence
    /// rests at 0, and 12 in the error state.
    /// </summary>
    public int RefreshRate(double maintenant)
    {
        if (!Anime)
            return 0;

        double écoulé = double.IsNaN(start) ? 0 : maintenant - start;
        bool pressionEnCours = Regime.HasFlag(RegimeDuTitre.JouerPresse) ? pressLevel < 1 : pressLevel > 0;
        bool balayage = !PointeurDomine && (InSweep(écoulé) || InSweep(écoulé - LagTime));
        bool actif = écoulé < 2.8 || balayage || SwellPhase(écoulé) >= 0 || swellActive
            || Sheen(écoulé) > 0 || sheenActive || SuiviVif || pressionEnCours;

        if (Logiciel)
            return actif ? 15 : 0;

        if (actif || Math.Abs(presence - PresenceVoulue) > 1e-09)
            return 30;

        if (presence <= 0)
            return 0;

        if (Regime.HasFlag(RegimeDuTitre.Erreur))
            return 12;

        return 30;
    }

    /// <summary>
    /// When no frames are needed, the wake time is the next beat start in clock time. Elapsed 10
    /// gives beat 7.5, so the next beat is at 14.5. With the pointer dominating, beats shift by
    /// PointerLag, so elapsed 10 gives 15.4. Rebounds and TitleWaveMath cycles can only bring the
    /// wake earlier.
    /// </summary>
    public double NextWake(double maintenant)
    {
        if (!Anime || double.IsNaN(start))
            return double.PositiveInfinity;

        if (RefreshRate(maintenant) > 0)
            return maintenant;

        double écoulé = maintenant - start;
        double prochain;
        if (PointeurDomine)
        {
            double début = BeatStart(écoulé - PointerLag);
            prochain = (double.IsNaN(début) ? FirstBeat : début + CyclePeriod) + PointerLag;
        }
        else
        {
            double début = BeatStart(écoulé);
            prochain = double.IsNaN(début) ? FirstBeat : début + CyclePeriod;
        }

        // Elapsed 3 rounds up to the second rebound, 1.3 + 2·1.05 = 3.4.
        if (Regime.HasFlag(RegimeDuTitre.Telechargement) && !Regime.HasFlag(RegimeDuTitre.Erreur) && écoulé > ShimmerDelay)
            prochain = Math.Min(prochain, ShimmerDelay + Math.Ceiling((écoulé - ShimmerDelay) / ReboundPeriod) * ReboundPeriod);

        if (Lumiere && !Regime.HasFlag(RegimeDuTitre.JouerSurvole))
            prochain = Math.Min(prochain, TitleWaveMath.NextCycleStart(écoulé));

        return start + prochain;
    }

    /// <summary>
    /// Within 1.5 after each beat start, x runs from -0.15 to 1.2 at full intensity. Elapsed 8.25
    /// gives p 0.5, EaseInOut 0.5 and x 0.525.
    /// </summary>
    private static (double, double) Sweep(double écoulé)
    {
        double début = BeatStart(écoulé);
        if (double.IsNaN(début))
            return (0, 0);

        double p = (écoulé - début) / PulseWidth;
        if (p < 0 || p > 1)
            return (0, 0);

        return (-0.15 + 1.35 * EaseInOut(p), 1);
    }

    private static bool InSweep(double écoulé)
    {
        double début = BeatStart(écoulé);
        return !double.IsNaN(début) && écoulé - début <= PulseWidth;
    }

    /// <summary>
    /// Beats start at 0.5, 7.5, 14.5 and so on, so elapsed 10 gives 7.5.
    /// </summary>
    private static double BeatStart(double écoulé)
    {
        if (écoulé < FirstBeat)
            return double.NaN;

        return FirstBeat + Math.Floor((écoulé - FirstBeat) / CyclePeriod) * CyclePeriod;
    }

    /// <summary>
    /// Within 1.68 of a beat start, the mask falls to 0 over EdgeWidth, stays at 0, and rises back
    /// over the last EdgeWidth. At p = 1 it is 0.
    /// </summary>
    private static double EdgeMask(double écoulé)
    {
        double début = BeatStart(écoulé);
        if (double.IsNaN(début))
            return 1;

        double p = écoulé - début;
        double durée = 1.68;
        if (p < 0 || p > durée)
            return 1;

        return Math.Max(1 - SmoothStep(p / EdgeWidth), SmoothStep((p - (durée - EdgeWidth)) / EdgeWidth));
    }

    /// <summary>
    /// In download mode without error, the swell repeats every ReboundPeriod after ShimmerDelay, so
    /// elapsed 2.5 gives 0.15/0.45 = 0.33. Otherwise it follows each beat, delayed by PointerLag. A
    /// value of -1 means no swell.
    /// </summary>
    private double SwellPhase(double écoulé)
    {
        if (Regime.HasFlag(RegimeDuTitre.Telechargement) && !Regime.HasFlag(RegimeDuTitre.Erreur) && écoulé > ShimmerDelay)
        {
            double rebond = (écoulé - ShimmerDelay) % ReboundPeriod / SwellDuration;
            return rebond <= 1 ? rebond : -1;
        }

        double début = BeatStart(écoulé - PointerLag);
        if (double.IsNaN(début))
            return -1;

        double p = (écoulé - PointerLag - début) / SwellDuration;
        return p >= 0 && p <= 1 ? p : -1;
    }

    /// <summary>
    /// Returns 0 until FadeDuration, eases up to 0.75 by elapsed 0.75, then blends to the target by
    /// ShimmerDelay. Both joins are continuous.
    /// </summary>
    private static double Intro(double écoulé, double cible)
    {
        if (écoulé < FadeDuration)
            return 0;
        if (écoulé < 0.75)
            return 0.75 * EaseOut((écoulé - FadeDuration) / 0.63);
        if (écoulé < ShimmerDelay)
            return 0.75 + (cible - 0.75) * SmoothStep((écoulé - 0.75) / 0.55);
        return cible;
    }

    /// <summary>
    /// Rises linearly from 0 at 0.25 to 1 at 0.35, then decays to 0 by 0.9.
    /// </summary>
    private static double Flash(double écoulé)
    {
        if (écoulé < EdgeWidth)
            return 0;
        if (écoulé < 0.35)
            return (écoulé - EdgeWidth) / 0.1;
        return Math.Max(0, 1 - (écoulé - 0.35) / 0.55);
    }

    public static double EaseOut(double t)
    {
        // Without this check, the curve would stop at 1 − 2^-10, just short of 1.
        if (t >= 1)
            return 1;
        return 1 - Math.Pow(2, -10 * Math.Clamp(t, 0, 1));
    }

    /// <summary>
    /// Quadratic ends are joined to a middle line of slope 1.25, and the joins meet at 0.125 and
    /// 0.875.
    /// </summary>
    public static double EaseInOut(double t)
    {
        double x = Math.Clamp(t, 0, 1);
        if (x < 0.2)
            return 1.25 * x * x / 0.4;
        if (x > 0.8)
        {
            double reste = 1 - x;
            return 1 - 1.25 * reste * reste / 0.4;
        }
        return 1.25 * (x - 0.1);
    }

    public static double SmoothStep(double t)
    {
        double x = Math.Clamp(t, 0, 1);
        return x * x * (3 - 2 * x);
    }
}
