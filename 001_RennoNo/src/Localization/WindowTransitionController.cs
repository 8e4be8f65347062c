using System;
using System.Threading;
using App.Effects;

namespace Localization;

/// <summary>
/// Conduit les effets de transition de la fenêtre : apparition, plongée, plongeon de connexion,
/// retour, fermeture retenue et dissipation, cadencés par les tics d'horloge.
/// </summary>
public sealed class WindowTransitionController : IDisposable
{
    public const double ShowProgress = 1;

    public const double CloseProgress = 2;

    /// <summary>
    /// L'écart, en secondes, au-delà duquel un tic manqué de l'apparition est absorbé.
    /// </summary>
    public const double FrameStep = 1.0 / 15;

    private readonly TimeProvider timeProvider;
    private readonly Action<Action> toInterface;
    private RennoNo.Effets.EffetDeLaFenetre effect;
    private bool simplified;
    private bool diveSettled;
    private bool releasePending;
    private bool awaitingFirstImage;
    private bool absorbStalls;
    private Action? closeCallback;
    private ITimer? closeTimer;
    private ConnectionPlunge? plunge;

    /// <summary>
    /// Les repères de la visite du plongeon de connexion ; nuls hors de ce parcours.
    /// </summary>
    private SceneTiming? sceneTiming;

    private double startTime = double.NaN;
    private double firstImageWait = double.NaN;
    private double lastTick = double.NaN;
    private EasingCurve frozenCurve = EasingCurve.ImageNette;

    /// <param name="temps">Le fournisseur de temps de l'interface.</param>
    /// <param name="versLInterface">Poste une action sur le fil de l'interface.</param>
    public WindowTransitionController(TimeProvider temps, Action<Action> versLInterface)
    {
        ArgumentNullException.ThrowIfNull(temps);
        ArgumentNullException.ThrowIfNull(versLInterface);

        timeProvider = temps;
        toInterface = versLInterface;
    }

    public RennoNo.Effets.EffetDeLaFenetre Effet => effect;

    /// <summary>
    /// Vaut vrai pendant une fermeture retenue, jusqu'à son achèvement ou son retrait.
    /// </summary>
    public bool FermetureEnCours => closeCallback != null;

    /// <summary>
    /// Décide, au moment où une fermeture est demandée, s'il faut jouer la dissipation ou fermer tout de suite.
    /// </summary>
    /// <param name="disponible">Vaut vrai quand l'effet est disponible, mécanisme jouable et animations admises.</param>
    /// <param name="enCours">Vaut vrai quand une fermeture est déjà commandée.</param>
    /// <param name="raisons">Les raisons du gel de l'image ; seule une modale ouverte laisse l'effet se jouer.</param>
    public static RennoNo.Effets.DecisionDeLaFermeture DecideClose(bool disponible, bool enCours, RennoNo.Effets.RaisonsDuGel raisons, bool animationsCoupees, bool forcee)
    {
        if (!disponible || enCours || animationsCoupees || forcee)
        {
            return RennoNo.Effets.DecisionDeLaFermeture.FermerMaintenant;
        }

        return (raisons & ~RennoNo.Effets.RaisonsDuGel.ModaleOuverte) == 0 ? RennoNo.Effets.DecisionDeLaFermeture.Retenir : RennoNo.Effets.DecisionDeLaFermeture.FermerMaintenant;
    }

    /// <summary>
    /// Retire une fermeture en attente, sans achever l'effet : l'écran vient d'ouvrir une fenêtre
    /// modale et la décision pensée avec le champ libre ne s'applique plus.
    /// </summary>
    /// <returns>Vrai quand une fermeture attendait et a été retirée.</returns>
    public bool CancelClose()
    {
        if (closeCallback == null)
        {
            return false;
        }

        closeCallback = null;

        closeTimer?.Dispose();
        closeTimer = null;

        Reset(RennoNo.Effets.EffetDeLaFenetre.Aucun, double.NaN, false);

        return true;
    }

    /// <summary>
    /// Installe un effet d'ouverture. Sans effet quand une fermeture est déjà en cours.
    /// </summary>
    /// <param name="attendreLImage">Vrai quand l'apparition doit attendre que la première image soit là
    /// plutôt que de jouer à vide.</param>
    public void BeginOpen(bool simplifie, bool attendreLImage = false)
    {
        if (closeCallback != null)
        {
            return;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.Ouverture, double.NaN, simplifie);
        awaitingFirstImage = attendreLImage;
        absorbStalls = attendreLImage;
    }

    public bool AttendLaPremiereImage
    {
        get
        {
            return effect == RennoNo.Effets.EffetDeLaFenetre.Ouverture && awaitingFirstImage && double.IsNaN(startTime);
        }
    }

    /// <returns>Les secondes écoulées depuis le départ de l'apparition, bornées à zéro.</returns>
    public double ElapsedSinceStart(double secondes)
    {
        if (effect != RennoNo.Effets.EffetDeLaFenetre.Ouverture || double.IsNaN(startTime))
        {
            return double.NaN;
        }

        return Math.Max(0, secondes - startTime);
    }

    /// <summary>
    /// Confirme l'arrivée de la première image et fait partir l'apparition de cet instant.
    /// </summary>
    /// <returns>Vrai quand l'apparition part de cet instant.</returns>
    public bool ConfirmFirstImage(double secondes, bool simplifie)
    {
        if (!AttendLaPremiereImage)
        {
            return false;
        }

        awaitingFirstImage = false;

        if (simplifie)
        {
            return false;
        }

        startTime = secondes;
        lastTick = secondes;
        simplified = false;

        return true;
    }

    /// <summary>
    /// Démarre la fermeture retenue et déclenche <paramref name="quandDissipe" /> quand l'effet s'achève
    /// ou, au plus tard, une seconde après sa durée.
    /// </summary>
    public bool RequestClose(double secondes, bool simplifie, RennoNo.Effets.DecisionDeLaFermeture decision, Action quandDissipe)
    {
        ArgumentNullException.ThrowIfNull(quandDissipe);

        if (decision != RennoNo.Effets.DecisionDeLaFermeture.Retenir || closeCallback != null)
        {
            return false;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.Fermeture, secondes, simplifie);
        closeCallback = quandDissipe;

        var delai = TimeSpan.FromSeconds(FrameRules.GetEffectStrength(RennoNo.Effets.EffetDeLaFenetre.Fermeture, simplifie) + 1);

        closeTimer = timeProvider.CreateTimer(OnCloseTimer, null, delai, Timeout.InfiniteTimeSpan);

        return true;
    }

    /// <summary>
    /// Active l'effet de plongée vers le tableau de bord. Sans effet quand une fermeture est commandée ;
    /// sans animation, l'effet en cours est effacé.
    /// </summary>
    public void BeginDive(double secondes, bool simplifie, bool sansAnimation)
    {
        if (closeCallback != null)
        {
            return;
        }

        if (sansAnimation)
        {
            Clear();

            return;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.Plongee, secondes, simplifie);
    }

    /// <summary>
    /// Démarre le plongeon de connexion : la page plonge, puis ressort une fois ses repères écoulés.
    /// Sans animation ou pendant une fermeture, le plongeon est conclu aussitôt.
    /// </summary>
    public void BeginConnectionDive(double secondes, bool simplifie, bool sansAnimation, ConnectionPlunge plongeon)
    {
        ArgumentNullException.ThrowIfNull(plongeon);

        if (closeCallback != null || sansAnimation)
        {
            toInterface(plongeon.Conclude);
            return;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.PlongeonDeLaConnexion, secondes, simplifie);
        plunge = plongeon;
        sceneTiming = plongeon.Temps;

        if (!simplifie)
        {
            toInterface(plongeon.StartPlunge);
        }
    }

    /// <summary>
    /// Met fin à la plongée : la dissipe aussitôt, ou marque la libération quand elle est différée.
    /// </summary>
    public void ReleaseDive(double secondes, bool differer)
    {
        if (effect != RennoNo.Effets.EffetDeLaFenetre.Plongee)
        {
            return;
        }

        if (differer)
        {
            releasePending = true;
            return;
        }

        BeginDissipation(secondes);
    }

    /// <summary>
    /// Démarre le retour depuis le tableau de bord, à l'instant où son envol s'achève.
    /// </summary>
    public void BeginReturn(double secondes, bool simplifie, bool sansAnimation)
    {
        if (closeCallback != null || effect != RennoNo.Effets.EffetDeLaFenetre.Plongee)
        {
            return;
        }

        if (sansAnimation)
        {
            Clear();

            return;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.Retour, secondes, simplifie);
    }

    /// <param name="secondes">L'horodatage brut du rendu.</param>
    /// <returns>L'état de l'effet à cet instant.</returns>
    public EasingCurve GetCurrentCurve(double secondes)
    {
        if (effect == RennoNo.Effets.EffetDeLaFenetre.Aucun)
        {
            return EasingCurve.ImageNette;
        }

        var elapsed = double.IsNaN(startTime) ? 0 : Math.Max(0, secondes - startTime);

        switch (effect)
        {
            case RennoNo.Effets.EffetDeLaFenetre.Dissipation:
                return FrameRules.ApplyFade(frozenCurve, elapsed);
            case RennoNo.Effets.EffetDeLaFenetre.Fermeture:
                return FrameRules.BuildStateForEffect(effect, Math.Min(elapsed, FrameRules.GetEffectStrength(effect, simplified)), simplified);
            case RennoNo.Effets.EffetDeLaFenetre.Plongee:
            {
                if (!releasePending)
                {
                    var curve = FrameRules.BuildStateForEffect(effect, elapsed, simplified);
                    curve.Message = 0;

                    return curve;
                }

                break;
            }

            case RennoNo.Effets.EffetDeLaFenetre.PlongeonDeLaConnexion:
            {
                var timing = sceneTiming;

                if (timing != null)
                {
                    return FrameRules.BuildDecorState(elapsed, timing, simplified);
                }

                break;
            }

            case RennoNo.Effets.EffetDeLaFenetre.SortieDuTrou:
            {
                var timing = sceneTiming;

                if (timing != null)
                {
                    return FrameRules.BuildNoirState(elapsed, timing, simplified);
                }

                break;
            }
        }

        return FrameRules.BuildStateForEffect(effect, elapsed, simplified);
    }

    /// <summary>
    /// Fait passer l'effet à l'instant du tic d'horloge.
    /// </summary>
    /// <returns>L'état résultant ; un effet qui s'achève rend l'image nette.</returns>
    public EasingCurve Advance(double secondes, bool simplifie, bool sansAnimation)
    {
        if (effect == RennoNo.Effets.EffetDeLaFenetre.Aucun)
        {
            return EasingCurve.ImageNette;
        }

        if (sansAnimation && effect != RennoNo.Effets.EffetDeLaFenetre.Fermeture)
        {
            Clear();

            return EasingCurve.ImageNette;
        }

        if (double.IsNaN(startTime))
        {
            simplified = simplifie;

            if (effect == RennoNo.Effets.EffetDeLaFenetre.Ouverture && awaitingFirstImage && !simplifie)
            {
                if (double.IsNaN(firstImageWait))
                {
                    firstImageWait = secondes;
                }

                if (secondes - firstImageWait < 2)
                {
                    return GetCurrentCurve(secondes);
                }

                awaitingFirstImage = false;
            }

            startTime = secondes;
            lastTick = secondes;
        }
        else if (effect == RennoNo.Effets.EffetDeLaFenetre.Ouverture && absorbStalls && !simplified)
        {
            var gap = secondes - lastTick;

            if (gap > FrameStep)
            {
                startTime += gap - FrameStep;
            }

            lastTick = secondes;
        }

        var elapsed = secondes - startTime;
        var duration = FrameRules.GetEffectStrength(effect, simplified);

        switch (effect)
        {
            case RennoNo.Effets.EffetDeLaFenetre.Fermeture:
            {
                if (elapsed >= duration)
                {
                    CompleteClose();
                }

                return GetCurrentCurve(secondes);
            }

            case RennoNo.Effets.EffetDeLaFenetre.Plongee:
            {
                if (elapsed >= duration + 6)
                {
                    BeginDissipation(secondes);
                    return GetCurrentCurve(secondes);
                }

                diveSettled = elapsed >= duration;

                return GetCurrentCurve(secondes);
            }

            case RennoNo.Effets.EffetDeLaFenetre.PlongeonDeLaConnexion:
            {
                var timing = sceneTiming;

                if (timing != null && elapsed >= FrameRules.GetNoirEnd(timing, simplified))
                {
                    BeginResurface(secondes);
                }

                return GetCurrentCurve(secondes);
            }

            case RennoNo.Effets.EffetDeLaFenetre.SortieDuTrou:
            {
                var timing = sceneTiming;

                if (timing == null || elapsed >= FrameRules.GetExitDuration(timing, simplified))
                {
                    Clear();

                    return EasingCurve.ImageNette;
                }

                return GetCurrentCurve(secondes);
            }

            default:
            {
                if (elapsed >= duration)
                {
                    Clear();

                    return EasingCurve.ImageNette;
                }

                return GetCurrentCurve(secondes);
            }
        }
    }

    /// <summary>
    /// Donne l'intervalle du prochain tic d'horloge, ou zéro quand l'horloge peut se taire.
    /// </summary>
    public int GetFrameDelay(double secondes)
    {
        switch (effect)
        {
            case RennoNo.Effets.EffetDeLaFenetre.Aucun:
                return 0;
            case RennoNo.Effets.EffetDeLaFenetre.Fermeture:
            {
                if (closeCallback != null)
                {
                    return 30;
                }

                return 0;
            }

            case RennoNo.Effets.EffetDeLaFenetre.Plongee:
            {
                var elapsed = secondes - startTime;
                var duration = FrameRules.GetEffectStrength(RennoNo.Effets.EffetDeLaFenetre.Plongee, simplified);

                if (diveSettled && elapsed < duration + 6)
                {
                    return 0;
                }

                return 30;
            }

            default:
                return 30;
        }
    }

    /// <returns>L'instant où la plongée posée se dissipe, ou l'infini hors d'une plongée posée.</returns>
    public double GetDiveReleaseTime(double secondes)
    {
        if (effect != RennoNo.Effets.EffetDeLaFenetre.Plongee || !diveSettled)
        {
            return double.PositiveInfinity;
        }

        return startTime + FrameRules.GetEffectStrength(RennoNo.Effets.EffetDeLaFenetre.Plongee, simplified) + 6;
    }

    /// <summary>
    /// Termine l'effet en cours ; une fermeture retenue s'achève en appelant son rendez-vous.
    /// </summary>
    public void CompleteTransition()
    {
        if (effect == RennoNo.Effets.EffetDeLaFenetre.Fermeture)
        {
            CompleteClose();

            return;
        }

        Clear();
    }

    /// <summary>
    /// Restitue l'image nette : annule un effet en attente et conclut une fermeture en cours.
    /// </summary>
    public void Abort()
    {
        var closing = closeCallback != null;

        Clear();

        if (closing)
        {
            CompleteClose();
        }
    }

    public void Dispose()
    {
        closeTimer?.Dispose();
        closeTimer = null;

        ReleasePlunge();
    }

    /// <summary>
    /// Fait ressortir la page du plongeon de connexion, en gardant ses repères.
    /// </summary>
    private void BeginResurface(double secondes)
    {
        var timing = sceneTiming;
        var wasSimplified = simplified;

        ReleasePlunge();
        Reset(RennoNo.Effets.EffetDeLaFenetre.SortieDuTrou, secondes, wasSimplified);

        sceneTiming = timing;
    }

    /// <summary>
    /// Conclut le plongeon de connexion en cours, sur le fil de l'interface.
    /// </summary>
    private void ReleasePlunge()
    {
        var current = plunge;
        plunge = null;

        if (current != null)
        {
            toInterface(current.Conclude);
        }
    }

    private void Reset(RennoNo.Effets.EffetDeLaFenetre nouvelEffet, double depart, bool simplifie)
    {
        ReleasePlunge();

        sceneTiming = null;
        effect = nouvelEffet;
        startTime = depart;
        simplified = simplifie;
        diveSettled = false;
        releasePending = false;
        awaitingFirstImage = false;
        firstImageWait = double.NaN;
        absorbStalls = false;
        lastTick = double.NaN;
        frozenCurve = EasingCurve.ImageNette;
    }

    /// <summary>
    /// L'effet s'efface : la courbe de l'instant est figée et se dissipe à partir de là.
    /// </summary>
    private void BeginDissipation(double secondes)
    {
        var curve = GetCurrentCurve(secondes);

        Reset(RennoNo.Effets.EffetDeLaFenetre.Dissipation, secondes, simplified);

        frozenCurve = curve;
    }

    private void Clear()
    {
        if (closeCallback != null)
        {
            return;
        }

        Reset(RennoNo.Effets.EffetDeLaFenetre.Aucun, double.NaN, false);
    }

    private void CompleteClose()
    {
        var callback = closeCallback;
        closeCallback = null;

        closeTimer?.Dispose();
        closeTimer = null;

        if (callback == null)
        {
            return;
        }

        callback();
    }

    private void OnCloseTimer(object? state)
    {
        toInterface(CompleteClose);
    }
}
