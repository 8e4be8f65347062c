/*
 * Keeps the title logo's per-frame state and turns two clocks into an AnimationFrame. Step moves
 * the hover, press, off and presence levels toward their boolean targets at fixed rates, then adds
 * breathing, sway, glint, flash and click-pulse terms. Reset snaps everything to the targets when
 * animation is off. GetRedrawInterval and GetNextTime read the same fields to choose between
 * redrawing soon and waiting for the next beat or glow cycle. Levels only advance inside Step, so
 * those two keep asking for frames until Step has brought every level to its target.
 */
using System;

namespace App.Effects;

/// <summary>
/// Anime la scène du logo, image après image, selon le survol, la pression, l'extinction et la présence, et planifie
/// la prochaine frame.
/// </summary>
public sealed class FrameScheduler
{
    /// <summary>
    /// Share of the flash level added to the halo in Step: a full flash raises it by 0.2 before the
    /// 0..1 clamp.
    /// </summary>
    public const double ShiftAmount = 0.2;

    public const double SwayPeriod = 6;

    public const double BalancePeriod = 9.5;

    /// <summary>
    /// Length of the click pulse: GetPointerPulse runs from 0 to 1 over this span after
    /// SetPointerTime, then reports -1.
    /// </summary>
    public const double PressWindow = 0.6;

    /// <summary>
    /// Durée, en secondes, du motif d'animation propre à la dérive de repos.
    /// </summary>
    public const double BaseFloatPeriod = 8.4;

    public const double HaloScale = 2.8;

    /// <summary>
    /// Resting halo level in both Step and Reset; the breathing swings it by up to ±0.25 around
    /// this value.
    /// </summary>
    public const double BaseZoom = 0.75;

    public const double FloatThreshold = 0.25;

    public const double HaloAmplitude = 0.04;

    /// <summary>
    /// Halo level the off state pulls toward, blended in by the eased off level.
    /// </summary>
    public const double EteintHalo = 0.16;

    /// <summary>
    /// Valeur calculée de cycle de l'animation pour ne pas perdre la précision des flottements.
    /// </summary>
    public const double TimeWrap = 1000;

    /// <summary>
    /// Hover zoom that Reset applies directly; it equals Step's full-hover factor of 1 + 0.03.
    /// </summary>
    public const double SurvoleZoom = 1.03;

    public const double PresseZoom = 0.955;

    /// <summary>
    /// Time for a level to travel fully between 0 and 1. Approach moves it by delta divided by the
    /// window, so a 0.1 step with 0.25 moves hover by 0.4.
    /// </summary>
    public const double SurvoleWindow = 0.25;

    public const double PresseWindow = 0.1;

    public const double EteintWindow = 0.3;

    public const double RestWindow = 0.6;

    /// <summary>
    /// Step uses PresenceRise when the target is below the current presence and PresenceFall
    /// otherwise, as the divisor of the presence step.
    /// </summary>
    public const double PresenceRise = 0.8;

    public const double PresenceFall = 0.4;

    public const int IdleInterval = 12;

    /// <summary>
    /// Caps the step between frames, so a gap of 2 between Step calls advances every level as if
    /// only 0.1 had passed.
    /// </summary>
    private const double MaxFrameDelta = 0.1;

    /// <summary>
    /// NaN marks the first Step after construction or Reset, which snaps every level to its target
    /// instead of easing.
    /// </summary>
    private double lastTime = double.NaN;

    private double survoleLevel;

    private double presseLevel;

    private double eteintLevel;

    private double presence = 1;

    /// <summary>
    /// Position in the breathing cycle, kept in [0, 1) by the modulo in Step.
    /// </summary>
    private double floatPhase;

    private double pointerTime = double.NaN;

    /// <summary>
    /// Set by Step when a glint, pulse or flash was live, so GetRedrawInterval asks for one more
    /// frame after they all end.
    /// </summary>
    private bool pulseActive;

    /// <summary>
    /// Récupère ou définit une valeur indiquant si le logo s'anime; lorsque faux, le logo reste à l'état brut courant.
    /// </summary>
    public bool Anime
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Récupère ou définit l'état d'activité du logiciel, qui éteint la présence.
    /// </summary>
    public bool Logiciel
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère ou définit l'état de repos, qui éteint la présence.
    /// </summary>
    public bool Repos
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère ou définit l'état du survol du pointeur sur le logo.
    /// </summary>
    public bool Survole
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère ou définit l'état de pression sur le logo.
    /// </summary>
    public bool Presse
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère ou définit l'état d'extinction du logo.
    /// </summary>
    public bool Eteint
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère ou définit un éclairage spontané du logo.
    /// </summary>
    public bool Lumiere
    {
        get;
        set;
    }

    /// <summary>
    /// Récupère la présence interpolée courante du logo.
    /// </summary>
    public double Presence => presence;

    /// <summary>
    /// Target presence is 0 while resting or while Logiciel is set, and 1 otherwise.
    /// </summary>
    private double PresenceVoulue => Repos || Logiciel ? 0 : 1;

    /// <summary>
    /// Définit le moment du clic qui déclenche une impulsion sur le logo.
    /// </summary>
    /// <param name="temps">
    /// Le moment du clic, en secondes.
    /// </param>
    public void SetPointerTime(double temps)
    {
        // Must use the same time base as Step's first argument, which GetPointerPulse compares
        // against; Reset clears it back to NaN.
        pointerTime = temps;
    }

    /// <summary>
    /// Calcule la scène du logo à partir du temps écoulé depuis le début de l'animation.
    /// </summary>
    /// <param name="temps">
    /// Le temps écoulé depuis le début de l'animation.
    /// </param>
    /// <param name="horloge">
    /// Le temps de l'horloge, en secondes, qui cadence les reflets et les éclairages.
    /// </param>
    /// <returns>
    /// Une version de la scène selon les valeurs courantes et les propriétés settables.
    /// </returns>
    public AnimationFrame Step(double temps, double horloge)
    {
        if (!Anime)
        {
            return Reset();
        }

        // The first Step uses a delta of 0. Later deltas are clamped, so time running backward
        // gives 0 and never moves a level in reverse.
        double deltaReel = double.IsNaN(lastTime) ? 0 : System.Math.Clamp(temps - lastTime, 0, MaxFrameDelta);

        if (double.IsNaN(lastTime))
        {
            survoleLevel = Survole ? 1 : 0;
            presseLevel = Presse ? 1 : 0;
            eteintLevel = Eteint ? 1 : 0;
            presence = PresenceVoulue;
        }

        lastTime = temps;

        // Linear approach: a delta of 0.05 moves the hover level by 0.05 / 0.25 = 0.2, so a full
        // hover-in takes 0.25.
        survoleLevel = Approach(survoleLevel, Survole ? 1 : 0, deltaReel / SurvoleWindow);
        presseLevel = Approach(presseLevel, Presse ? 1 : 0, deltaReel / PresseWindow);
        eteintLevel = Approach(eteintLevel, Eteint ? 1 : 0, deltaReel / EteintWindow);

        double vitesseDePresence = PresenceVoulue < presence ? PresenceRise : PresenceFall;

        // While Logiciel is set, presence drops to 0 at once instead of easing.
        presence = Logiciel ? 0 : Approach(presence, PresenceVoulue, deltaReel / vitesseDePresence);

        double survol = TitleAnimator.SmoothStep(survoleLevel);
        double pression = TitleAnimator.SmoothStep(presseLevel);
        double extinction = TitleAnimator.SmoothStep(eteintLevel);
        double presenceLissee = TitleAnimator.SmoothStep(presence);

        // The breathing period is 8.4 − 5.6 × survol: 8.4 at rest, 5.6 at half hover, 2.8 at full.
        // The phase wraps at 1.
        double periodeDuSouffle = BaseFloatPeriod + -5.6000000000000005 * survol;
        floatPhase = (floatPhase + deltaReel / periodeDuSouffle) % 1;

        // A raised cosine from 0 to 1. Through 2x − 1 it swings the halo by ±0.25 and its scale by
        // ±0.04, both weighted by presenceLissee.
        double souffle = (1 - System.Math.Cos(System.Math.Tau * floatPhase)) / 2;
        double flottementHorizontal = -5.368421052631579 * presenceLissee * (1 - System.Math.Cos(System.Math.Tau * temps / SwayPeriod)) / 2;
        double flottementVertical = -0.6 * presenceLissee * System.Math.Cos(System.Math.Tau * temps / BalancePeriod);
        double halo = BaseZoom + 0.25 * presenceLissee * (2 * souffle - 1);
        double echelleDuHalo = 1 + HaloAmplitude * presenceLissee * (2 * souffle - 1);

        // The off level blends the halo toward EteintHalo and its scale toward 1, fully replacing
        // the breathing when it reaches 1.
        halo += (EteintHalo - halo) * extinction;
        echelleDuHalo += (1 - echelleDuHalo) * extinction;

        double eclair = GetFlashLevel(horloge);
        halo += ShiftAmount * eclair;

        // Starts from 1 and rises to 1.03 with hover, then is blended toward PresseZoom by press.
        // With survol 1 and press 0.5 it gives 1.03 + (0.955 − 1.03) × 0.5 = 0.9925.
        double zoom = 1 + 0.030000000000000027 * survol;
        zoom += (PresseZoom - zoom) * pression;
        // A negative reflet or impulsion means inactive, which is how pulseActive and
        // GetRedrawInterval test them.
        double reflet = Eteint ? -1 : CycleTiming.BeatPhase(horloge);
        double impulsion = GetPointerPulse(temps);
        // Illumination needs hover, while GetFlashLevel needs no hover, so at most one of the two
        // is nonzero.
        double illumination = Lumiere && Survole && !Eteint ? TitleWaveMath.GetGlowAlpha(horloge) : 0;
        pulseActive = reflet >= 0 || impulsion >= 0 || eclair > 0;

        // Temps is wrapped at TimeWrap before the float cast.
        return new AnimationFrame((float)flottementHorizontal, (float)flottementVertical, (float)zoom, (float)System.Math.Clamp(halo, 0, 1), (float)echelleDuHalo, (float)survol, (float)pression, (float)(temps % TimeWrap), (float)extinction, (float)reflet, (float)impulsion, (float)illumination, (float)eclair);
    }

    private double GetFlashLevel(double horloge)
    {
        // Shared by Step and GetRedrawInterval, so both agree on when the flash applies.
        if (!Lumiere || Survole || Eteint)
        {
            return 0;
        }

        return TitleWaveMath.GetFadeAlpha(horloge);
    }

    /// <summary>
    /// Désactive les frames animées et cale directement la scène sur la cible d'interaction courante.
    /// </summary>
    /// <returns>
    /// Le cadre normal sans balancement, flottement, pouls, extinction ou refet en diagonal.
    /// </returns>
    public AnimationFrame Reset()
    {
        // Snaps the levels and drops any pending click pulse. Presence and floatPhase keep their
        // values.
        survoleLevel = Survole ? 1 : 0;
        presseLevel = Presse ? 1 : 0;
        eteintLevel = Eteint ? 1 : 0;
        lastTime = double.NaN;
        pointerTime = double.NaN;

        pulseActive = false;

        // Press wins over hover. Finale supplies zero sway and float and -1 for reflet and pulse.
        double zoom = Survole ? SurvoleZoom : 1;

        if (Presse)
        {
            zoom = PresseZoom;
        }

        AnimationFrame frame = AnimationFrame.Finale with
        {
            Zoom = (float)zoom,
            Halo = (float)(Eteint ? EteintHalo : BaseZoom),
            Survol = (float)survoleLevel,
            Pression = (float)presseLevel,
            Eteint = (float)eteintLevel
        };

        return frame;
    }

    /// <summary>
    /// Retourne l'intervalle idéal entre deux frames.
    /// </summary>
    /// <param name="temps">
    /// Le temps depuis le début de l'animation en cours en secondes.
    /// </param>
    /// <param name="horloge">
    /// Le temps de l'horloge en secondes.
    /// </param>
    /// <returns>
    /// L'intervalle en ms jusqu'à la prochaine frame, ou 0 lorsqu'aucune frame n'est nécessaire.
    /// </returns>
    public int GetRedrawInterval(double temps, double horloge)
    {
        if (!Anime)
        {
            return 0;
        }

        // A redraw is due on the first frame, while any level is more than 1e-9 from its target,
        // while presence is still moving (not checked under Logiciel, since Step forces it to 0),
        // during a glint, pulse or flash, or for the one frame after pulseActive.
        bool battementDuLogiciel = double.IsNaN(lastTime) || System.Math.Abs(survoleLevel - (Survole ? 1 : 0)) > 0.000000001 || System.Math.Abs(presseLevel - (Presse ? 1 : 0)) > 0.000000001 || System.Math.Abs(eteintLevel - (Eteint ? 1 : 0)) > 0.000000001 || !Logiciel && System.Math.Abs(presence - PresenceVoulue) > 0.000000001 || !Eteint && CycleTiming.BeatPhase(horloge) >= 0 || GetPointerPulse(temps) >= 0 || GetFlashLevel(horloge) > 0 || pulseActive;

        if (Logiciel)
        {
            // Under Logiciel it redraws every 15 while something changes and otherwise stops, with
            // no idle redraw.
            return battementDuLogiciel ? 15 : 0;
        }

        if (battementDuLogiciel || Survole && !Eteint && !Repos)
        {
            return 30;
        }

        // The negated test also returns 0 for a NaN presence.
        if (!(presence > 0))
        {
            return 0;
        }

        return IdleInterval;
    }

    /// <summary>
    /// Calcule le prochain moment où le rafraîchissement d'une frame est nécessaire.
    /// </summary>
    /// <param name="maintenant">
    /// Moment actuel de l'animation.
    /// </param>
    /// <param name="delai">
    /// Moment actuel de l'horloge.
    /// </param>
    /// <returns>
    /// Le moment du rendu demandé, ou <see cref="double.PositiveInfinity"/> si aucun rendu n'est prévu.
    /// </returns>
    public double GetNextTime(double maintenant, double delai)
    {
        if (GetRedrawInterval(maintenant, delai) > 0)
        {
            // A pending redraw renders immediately at the current animation time.
            return maintenant;
        }

        if (!Anime || Eteint || double.IsNaN(delai))
        {
            return double.PositiveInfinity;
        }

        // Waits for the next beat, or for an earlier glow cycle when the light is on without
        // hover. The clock offset is converted to animation time: now 10, clock 100, beat at 103
        // gives 13.
        double echeance = CycleTiming.NextBeat(delai);

        if (Lumiere && !Survole)
        {
            echeance = System.Math.Min(echeance, TitleWaveMath.NextCycleStart(delai));
        }

        return maintenant + (echeance - delai);
    }

    private double GetPointerPulse(double temps)
    {
        if (double.IsNaN(pointerTime))
        {
            return -1;
        }

        // Click at 5: time 5.3 gives 0.5, and time 5.7 gives 1.17, which returns -1. The negated
        // tests also reject NaN.
        double f = (temps - pointerTime) / PressWindow;

        if (!(f >= 0) || !(f <= 1))
        {
            return -1;
        }

        return f;
    }

    private static double Approach(double valeur, double cible, double pas)
    {
        // Steps toward cible by pas without overshooting: 0.9 toward 1 with a step of 0.2 gives 1.
        // The negated test also sends equal and NaN targets down this branch.
        if (!(cible > valeur))
        {
            return System.Math.Max(cible, valeur - pas);
        }

        return System.Math.Min(cible, valeur + pas);
    }
}
