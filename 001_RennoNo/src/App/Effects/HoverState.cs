/*
 * Drives hover feedback from explicit timestamps. SetHover records the entry time, and Update
 * advances the hover level and an ambient amplitude by clamped steps, then returns the glow and
 * the reflection phase. RedrawRate and NextWake tell the caller how often to call Update. Reset
 * snaps both levels to their targets and forgets the entry time.
 */
using System;

namespace App.Effects;

/// <summary>
/// Feedback de survol d'un élément : une lueur qui monte à l'entrée du pointeur et retombe à la
/// sortie, avec une légère oscillation, et un reflet qui parcourt l'élément juste après l'entrée.
/// </summary>
public sealed class HoverState
{
    public const double FadeTime = 0.2;
    public const double BaseRadius = 0.45;
    public const double ShimmerAmount = 0.1;
    public const double WavePeriod = 1.6;
    public const double ReturnTime = 0.6;
    public const double DecayTime = 0.4;
    private const double MaxDelta = 0.1;

    public bool Survole { get; private set; }
    /// <summary>Rendu logiciel : pas d'oscillation, rafraîchissement réduit.</summary>
    public bool Logiciel { get; set; }
    public bool Repos { get; set; }

    private double depuis = double.NaN;   // instant de la dernière entrée du pointeur
    private double dernierInstant = double.NaN;
    private double niveau;
    private double ambiance = 1;
    private bool actif;

    /// <summary>Pointeur entré/sorti.</summary>
    public void SetHover(bool survole, double maintenant)
    {
        // The entry time is set only on a rising edge, so repeated true calls keep the shimmer
        // anchored, and a later exit leaves it in place.
        if (survole && !Survole)
            depuis = maintenant;
        Survole = survole;
    }

    public GlowState Reset()
    {
        niveau = Survole ? 1 : 0;
        ambiance = Repos ? 0 : 1;
        depuis = double.NaN;
        dernierInstant = double.NaN;
        actif = false;
        return new GlowState(Survole ? BaseRadius : 0, -1);
    }

    public GlowState Update(double maintenant)
    {
        // The first Update after Reset takes a zero step. Gaps over 0.1 advance at most 0.1, and a
        // backward clock gives 0. With a 0.05 step while hovered, the level goes from 0 to 0.25,
        // and EaseOut turns that into about 0.82 of the radius.
        double pas = double.IsNaN(dernierInstant) ? 0 : Math.Clamp(maintenant - dernierInstant, 0, MaxDelta);
        dernierInstant = maintenant;

        niveau = Survole
            ? Math.Min(1, niveau + pas / FadeTime)
            : Math.Max(0, niveau - pas / FadeTime);
        ambiance = Repos
            ? Math.Max(0, ambiance - pas / DecayTime)
            : Math.Min(1, ambiance + pas / DecayTime);

        double oscillation = Logiciel || double.IsNaN(depuis)
            ? 0
            : ambiance * ShimmerAmount * Math.Sin(2 * Math.PI * (maintenant - depuis) / WavePeriod);

        double lueur = TitleAnimator.EaseOut(niveau) * (BaseRadius + oscillation);
        double reflet = PhaseReflet(maintenant);

        // RedrawRate reads actif because it otherwise sees only the current instant.
        actif = reflet >= 0 || niveau > 0 && niveau < 1;
        return new GlowState(lueur, reflet);
    }

    /// <summary>
    /// Returns 30 (15 in software) while anything moves, and 24 while hovered and idle so the
    /// oscillation keeps running. Otherwise it returns 0.
    /// </summary>
    public int RedrawRate(double maintenant)
    {
        bool transition = Survole ? niveau < 1 : niveau > 0;
        bool ambianceEnCours = Survole && !Logiciel && (Repos ? ambiance > 0 : ambiance < 1);

        if (transition || PhaseReflet(maintenant) >= 0 || actif || ambianceEnCours)
            return Logiciel ? 15 : 30;

        if (!Survole || Logiciel || Repos)
            return 0;

        return 24;
    }

    public double NextWake(double maintenant)
    {
        if (RedrawRate(maintenant) <= 0)
            return double.PositiveInfinity;
        return maintenant;
    }

    private double PhaseReflet(double maintenant)
    {
        if (double.IsNaN(depuis))
            return -1;

        double t = (maintenant - depuis) / ReturnTime;
        return t >= 0 && t <= 1 ? t : -1;
    }
}
