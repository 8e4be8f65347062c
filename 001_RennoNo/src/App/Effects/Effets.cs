/*
 * Turns a window effect and a progression value into one frame of visual levels. GetEffectStrength
 * gives how far progression runs for each effect, and BuildStateForEffect sends it to the matching
 * builder. Every builder starts from EasingCurve.ImageNette and overrides only the members it drives. A
 * full transition is a set of overlapping SmoothStep windows on one progression axis, so a single
 * value moves many members at staggered moments, while each light variant only ramps Voile over 0
 * to VoileEnd. ReturnState replays DivingState backward and BuildNoirState replays BuildDecorState
 * backward, so editing a forward builder also changes its reverse.
 */
using System;

using Localization;
using RennoNo.Effets;

namespace App.Effects;

/// <summary>
/// Holds the transition timeline constants and stateless frame builders; every result depends only
/// on the arguments passed in.
/// </summary>
public static class FrameRules
{
    /// <summary>
    /// OpeningState's last window closes at 0.6, so any progression past this value yields the same
    /// final opening frame; ClosingEnd is the same bound for ClosingState.
    /// </summary>
    public const double OpeningEnd = 0.6;

    public const double ClosingEnd = 0.6;

    public const double ShortStart = 0.15;

    public const double ShortEnd = 0.15;

    /// <summary>
    /// Start of the ring and its growth in DivingState; ClosingState also uses it as the amount the
    /// point shrinks, from 1.3 down to 0.4.
    /// </summary>
    public const double ZoomStart = 0.9;

    public const double NoirStart = 0.25;

    public const double DecorEnd = 0.65;

    public const double MaxBlur = 8.5;

    /// <summary>
    /// DivingState's latest window, the Message ramp from ReturnEnd to 1.45, ends here, so the full
    /// dive is complete at this progression.
    /// </summary>
    public const double DivingEnd = 1.45;

    public const double SettleTime = 6;

    /// <summary>
    /// Also the length of ReturnState's normalised timeline and the end of the Voile ramp in
    /// DivingState, so changing it moves both.
    /// </summary>
    public const double ReturnEnd = 1.2;

    /// <summary>
    /// ReturnState starts replaying the dive from this point, which is where DivingState's Eclat
    /// window has fully closed.
    /// </summary>
    public const double FlashEnd = 1.25;

    /// <summary>
    /// Length of every light-variant veil ramp, of ApplyFade's fade, and the light duration
    /// reported by GetEffectStrength and GetNoirEnd.
    /// </summary>
    public const double VoileEnd = 0.3;

    public const double VoileLevel = 0.3;

    public const double OpacityEnd = 0.2;

    #region Les durées

    /// <summary>
    /// Donne la durée maximale taillée sur mesure selon l'état de la fenêtre.
    /// </summary>
    /// <param name="effet">
    /// L'état <see cref="RennoNo.Effets.EffetDeLaFenetre"/> pour lequel calculer la durée.
    /// </param>
    /// <param name="utiliserUneTransitionPlusRapide">
    /// <see langword="true"/> pour utiliser des valeurs plus réduite.
    /// </param>
    /// <returns>
    /// La durée maximale de l'état <paramref name="effet"/>.
    /// </returns>
    public static double GetEffectStrength(RennoNo.Effets.EffetDeLaFenetre effet, bool utiliserUneTransitionPlusRapide)
    {
        // Every light duration is VoileEnd except Plongee, which needs 0.5 because its light
        // variant fades Message in from VoileEnd to 0.5 after the veil. Dissipation returns
        // VoileEnd whatever the flag, and any other effect returns 0.
        return effet switch
        {
            RennoNo.Effets.EffetDeLaFenetre.Ouverture => utiliserUneTransitionPlusRapide ? VoileEnd : OpeningEnd,
            RennoNo.Effets.EffetDeLaFenetre.Fermeture => utiliserUneTransitionPlusRapide ? VoileEnd : ClosingEnd,
            RennoNo.Effets.EffetDeLaFenetre.Plongee => utiliserUneTransitionPlusRapide ? 0.5 : DivingEnd,
            RennoNo.Effets.EffetDeLaFenetre.Retour => utiliserUneTransitionPlusRapide ? VoileEnd : ReturnEnd,
            RennoNo.Effets.EffetDeLaFenetre.Dissipation => VoileEnd,
            _ => 0
        };
    }
    #endregion

    #region Ouverture

    #region Calcul de la frame en cours

    /// <summary>
    /// Génère la frame de l'animation d'ouverture à partir de la progression de celle-ci.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve OpeningState(double progression, bool transitionLegere)
    {
        // The light opening only lifts the veil: Voile goes from 1 at progression 0 to 0 at
        // VoileEnd, and every other member keeps its EasingCurve.ImageNette value.
        if (transitionLegere)
        {
            return EasingCurve.ImageNette with
            {
                Voile = 1 - SmoothStep(0, VoileEnd, progression)
            };
        }

        // Rises from 0 to 1 between 0.025 and 0.133 and drives both the line width and the point
        // size. EaseOutCubic front-loads the motion: at 0.079 SmoothStep gives 0.5 and the eased
        // value is 0.875.
        double valeurDesCartes = EaseOutCubic(SmoothStep(0.025, 0.133, progression));
        double apparitionDuDecor = SmoothStep(0.126, 0.297, progression);

        // Vertical scale holds at 0.004 until 0.126, then climbs to 1.02 by 0.297 (0.004 + 1.016)
        // and eases back to 1.0 by 0.39, giving a small overshoot. EchelleY floors it at 0.004 so
        // the height stays above zero.
        double agrandissementDeLaScene = progression < 0.126 ? 0.004 : 0.004 + 1.016 * EaseOutCubic(apparitionDuDecor) - 0.02 * SmoothStep(0.297, 0.39, progression);
        // Pour faire vibrer légèrement le logo.
        double secousse = 0.1
                        * Math.Sin(Math.Tau * (progression - 0.265) / 0.1) * SmoothStep(0.265, 0.3, progression)
                        * (1 - SmoothStep(0.42, 0.465, progression));

        // Scene switches from 0 to 1 at 0.126, the moment EchelleY starts growing. Clarte starts
        // at 3.6 and eases to 1 by 0.354. The shake added to it is a sine with period 0.1 and
        // amplitude 0.1 that fades in over 0.265–0.3 and out over 0.42–0.465, so it is 0 outside
        // 0.265 to 0.465.
        return EasingCurve.ImageNette with
        {
            Noir = 1,
            Scene = progression < 0.126 ? 0 : 1,

            EchelleX = 1 + 0.05 * (1
                                   - SmoothStep(0.126, 0.39, progression)
                                  ),
            EchelleY = Math.Max(0.004, agrandissementDeLaScene),
            Clarte = 1
                   + 2.6 * (1 - SmoothStep(0.126, 0.354, progression))
                   + secousse,
            Saturation = 0.4
                        + 0.6 * SmoothStep(0.19, 0.44, progression),
            Trame = 0.75
                   * (1 - SmoothStep(0.303, 0.6, progression)),

            Trait = SmoothStep(0.025, 0.057, progression)
                  * (1 - SmoothStep(0.19, 0.27, progression)),
            LargeurDuTrait = Math.Max(0.002, valeurDesCartes),
            Point = SmoothStep(0, 0.032, progression)
                    * (1 - SmoothStep(0.095, 0.145, progression)),
            TailleDuPoint = 0.4
                          + valeurDesCartes * ReturnEnd
        };
    }

    /// <summary>
    /// Génère la frame de l'animation de fermeture à partir de la progression de celle-ci.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve ClosingState(double progression, bool transitionLegere)
    {
        // The light closing is the mirror of the light opening: Voile rises from 0 to 1 by
        // VoileEnd.
        if (transitionLegere)
        {
            return EasingCurve.ImageNette with { Voile = SmoothStep(0, VoileEnd, progression) };
        }

        // Cubing makes the collapse start slowly: at 0.124, SmoothStep gives 0.5 and the cube
        // gives 0.125. This one value flattens EchelleY toward 0.004, widens EchelleX by 3%, adds
        // up to 3 to Clarte and lowers Saturation to 0.3.
        double apparitionDuDecor = Cube(SmoothStep(0.034, 0.214, progression));
        // Drives LargeurDuTrait from 1 down to its 0.002 floor between 0.214 and 0.36, after the
        // scene has flattened.
        double apparitionDeLaBordure = Cube(SmoothStep(0.214, 0.36, progression));

        // Scene drops to 0 at 0.214, exactly when apparitionDuDecor reaches 1 and EchelleY sits at
        // its 0.004 floor. The point then appears over 0.326–0.369 and fades over 0.403–0.6 while
        // TailleDuPoint shrinks from 1.3 to 0.4.
        return EasingCurve.ImageNette with
        {
            Noir = 1,
            Scene = progression < 0.214 ? 1 : 0,

            EchelleX = 1 + 0.03 * apparitionDuDecor,
            EchelleY = Math.Max(0.004, (1 - apparitionDuDecor)),

            Clarte = 1
                   + 0.5 * SmoothStep(0, 0.051, progression)
                   + 3 * apparitionDuDecor,
            Saturation = 1 - 0.7 * apparitionDuDecor,
            Trame = 0.6 * SmoothStep(0, 0.103, progression)
                  * (1 - SmoothStep(0.214, 0.257, progression)),

            Trait = SmoothStep(0.171, 0.214, progression)
                  * (1 - SmoothStep(0.343, 0.386, progression)),
            LargeurDuTrait = Math.Max(0.002, 1 - apparitionDeLaBordure),
            Point = SmoothStep(0.326, 0.369, progression)
                    * (1 - SmoothStep(0.403, 0.6, progression)),
            TailleDuPoint = 1.3 - ZoomStart * SmoothStep(0.369, 0.6, progression)
        };
    }

    /// <summary>
    /// Génère la frame de l'animation de plongée à partir de la progression de celle-ci.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve DivingState(double progression, bool transitionLegere)
    {
        // The light dive covers the window with the veil by VoileEnd and then fades Message in up
        // to 0.5, the light duration GetEffectStrength reports for Plongee.
        if (transitionLegere)
        {
            return EasingCurve.ImageNette with
            {
                Voile = SmoothStep(0, VoileEnd, progression),
                Message = SmoothStep(VoileEnd, 0.5, progression)
            };
        }

        // A cubed ramp over 0.15–1.05 that takes Zoom from 1 to 8.5, slow at first and fastest
        // near the end.
        double apparitionMiseAuPoint = Cube(SmoothStep(0.15, 1.05, progression));

        // Phases overlap in this order. Cartes leave over 0–0.15, and Embrasement rises by 0.12
        // and fades over 0.25–0.7 while Decor leaves over 0.25–0.65. Fantome peaks at 0.34 between
        // 0.6 and 0.95. The ring shows from 0.9 and fades by 1.3 while growing to 4.5. Eclat peaks
        // at 1 and is gone by 1.25. Voile covers by 1.2, then Message rises until 1.45.
        return EasingCurve.ImageNette with
        {
            Noir = 1,
            Scene = 1,
            Zoom = 1 + 7.5 * apparitionMiseAuPoint,
            Fantome = 0.34 * SmoothStep(0.3, 0.6, progression)
                    * (1 - SmoothStep(0.95, 1.1, progression)),
            Embrasement = SmoothStep(0, 0.12, progression)
                        * (1 - SmoothStep(NoirStart, 0.7, progression)),
            Anneau = SmoothStep(ZoomStart, 1, progression)
                   * (1 - SmoothStep(1.05, 1.3, progression)),
            TailleDeLAnneau = 1 + 3.5 * SmoothStep(ZoomStart, 1.3, progression),
            Eclat = SmoothStep(0.88, 1, progression)
                  * (1 - SmoothStep(1, FlashEnd, progression)),
            Voile = SmoothStep(0.95, ReturnEnd, progression),
            Message = SmoothStep(ReturnEnd, DivingEnd, progression),
            Cartes = 1 - SmoothStep(0, 0.15, progression),
            Decor = 1 - SmoothStep(NoirStart, DecorEnd, progression)
        };
    }

    /// <summary>
    /// Génère la frame de l'animation de retour en rejouant la plongée à l'envers.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve ReturnState(double progression, bool transitionLegere)
    {
        // The light return lifts the veil exactly as the light opening does.
        if (transitionLegere)
        {
            return EasingCurve.ImageNette with
            {
                Voile = 1 - SmoothStep(0, VoileEnd, progression)
            };
        }

        // Clamped so any progression past ReturnEnd holds the last frame and a negative one holds
        // the first.
        double blocages = Math.Clamp(progression / ReturnEnd, 0, 1);

        // Maps return progress onto dive progression running from 1.25 down to 0, eased out so it
        // moves fastest at first: blocages 0.5 gives 1.25 × 0.125 = 0.15625. Zeroing Embrasement
        // and Message keeps the glow DivingState shows below 0.7, and the Message value it shows
        // above 1.2, out of the return.
        EasingCurve resultat = DivingState(FlashEnd * (1 - EaseOutCubic(blocages)), false) with
        {
            Embrasement = 0,
            Message = 0
        };

        return resultat;
    }
    #endregion Calcul de la frame en cours

    #region Animation sur mesure

    /// <summary>
    /// Anime le fondu de la frame spécifiée.
    /// </summary>
    /// <param name="modele">
    /// La frame à laquelle appliquer le fondu.
    /// </param>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <returns>
    /// La version de la frame spécifié avec l'opacité calculé et les éléments cachés dévoilés.
    /// </returns>
    public static EasingCurve ApplyFade(EasingCurve modele, double progression)
    {
        // The fade weight rises from 0 to 1 over 0 to VoileEnd. Opacite is scaled by one minus the
        // weight, while Cartes and Decor are pulled linearly toward 1 by the same weight. At
        // weight 0.5, an Opacite of 1 and a Decor of 0 both become 0.5. From VoileEnd onward,
        // Opacite is 0 and Cartes and Decor are 1.
        double modificationOpacite = SmoothStep(0, VoileEnd, progression);

        EasingCurve scene = modele with
        {
            Opacite = modele.Opacite * (1 - modificationOpacite),
            Cartes = modele.Cartes + (1 - modele.Cartes) * modificationOpacite,
            Decor = modele.Decor + (1 - modele.Decor) * modificationOpacite
        };

        return scene;
    }

    /// <summary>
    /// Génère la frame de l'animation des cartes et du décor selon les paramètres de la sortie.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="parametres">
    /// Les paramètres d'animation pour la sortie.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve BuildDecorState(double progression, SceneTiming parametres, bool transitionLegere)
    {
        // Checked before the light branch, so a null SceneTiming throws even though the light
        // variant never reads it.
        ArgumentNullException.ThrowIfNull(parametres);

        if (transitionLegere)
        {
            return EasingCurve.ImageNette with
            {
                Voile = SmoothStep(0, VoileEnd, progression)
            };
        }

        // Cartes fade from 1 to 0 over 0 to parametres.Cartes, and Decor over DebutDuDecor to
        // FinDuDecor. All other members keep their EasingCurve.ImageNette values.
        return EasingCurve.ImageNette with
        {
            Cartes = 1 - SmoothStep(0, parametres.Cartes, progression),
            Decor = 1 - SmoothStep(parametres.DebutDuDecor, parametres.FinDuDecor, progression)
        };
    }

    /// <summary>
    /// Génère la frame de l'animation avec une progression inverse, par rapport à la sortie de l'application.
    /// </summary>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="parametres">
    /// Les paramètres d'animation pour la sortie.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// Une version de la frame <see cref="EasingCurve.ImageNette"/> de cette animation à la progression spécifié.
    /// </returns>
    public static EasingCurve BuildNoirState(double progression, SceneTiming parametres, bool transitionLegere)
    {
        ArgumentNullException.ThrowIfNull(parametres);

        if (transitionLegere)
        {
            return EasingCurve.ImageNette with { Voile = 1 - SmoothStep(0, VoileEnd, progression) };
        }

        // Normalised exit progress, clamped to 0..1, is mapped onto decor progression running from
        // FinDuNoir back to 0 with ease-out. With FinDuNoir 1 at the halfway point, the decor
        // progression is 1 × (1 − 0.875) = 0.125.
        double progressionNormalisee = Math.Clamp(progression / parametres.DureeDeLaSortie, 0, 1);
        double fondu = parametres.FinDuNoir * (1 - EaseOutCubic(progressionNormalisee));

        // Always uses the full variant, since the light case has already returned above.
        return BuildDecorState(fondu, parametres, false);
    }
    #endregion Animation sur mesure

    /// <summary>
    /// Récupère la durée de l'animation du noir.
    /// </summary>
    /// <param name="parametres">
    /// Les paramètres de la sortie.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// La fin du noir, ou la durée du voile pour une transition légère.
    /// </returns>
    public static double GetNoirEnd(SceneTiming parametres, bool transitionLegere)
    {
        ArgumentNullException.ThrowIfNull(parametres);

        // A light transition reports VoileEnd, the length of the veil ramp its builders run, in
        // place of the SceneTiming value.
        if (!transitionLegere)
        {
            return parametres.FinDuNoir;
        }

        return VoileEnd;
    }

    /// <summary>
    /// Récupère la durée de l'animation de sortie.
    /// </summary>
    /// <param name="parametres">
    /// Les paramètres de la sortie.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// La durée de la sortie, ou la durée du voile pour une transition légère.
    /// </returns>
    public static double GetExitDuration(SceneTiming parametres, bool transitionLegere)
    {
        ArgumentNullException.ThrowIfNull(parametres);

        if (!transitionLegere)
        {
            return parametres.DureeDeLaSortie;
        }

        return VoileEnd;
    }

    /// <summary>
    /// Indique si l'effet spécifié doit être animé.
    /// </summary>
    /// <param name="effet">
    /// L'effet de la fenêtre.
    /// </param>
    /// <returns>
    /// <see langword="true"/> si l'effet s'anime.
    /// </returns>
    public static bool ShouldAnimate(RennoNo.Effets.EffetDeLaFenetre effet)
    {
        // Only Aucun, Minimisation and Restauration count as not animated; every other value
        // returns true, including effects BuildStateForEffect maps to EasingCurve.ImageNette.
        return effet is not (RennoNo.Effets.EffetDeLaFenetre.Aucun
            or RennoNo.Effets.EffetDeLaFenetre.Minimisation
            or RennoNo.Effets.EffetDeLaFenetre.Restauration);
    }

    /// <summary>
    /// Génère la frame de l'effet spécifié à la progression donnée.
    /// </summary>
    /// <param name="effet">
    /// L'effet de la fenêtre.
    /// </param>
    /// <param name="progression">
    /// La progression de l'animation en cours.
    /// </param>
    /// <param name="transitionLegere">
    /// <see langword="true"/> pour utiliser une transition plus légère.
    /// </param>
    /// <returns>
    /// La frame de l'effet, ou <see cref="EasingCurve.ImageNette"/> pour un effet sans animation dédiée.
    /// </returns>
    public static EasingCurve BuildStateForEffect(RennoNo.Effets.EffetDeLaFenetre effet, double progression, bool transitionLegere)
    {
        // Only the four timed transitions have builders here; any other effect gets EasingCurve.ImageNette
        // unchanged, whatever the progression.
        return effet switch
        {
            RennoNo.Effets.EffetDeLaFenetre.Ouverture => OpeningState(progression, transitionLegere),
            RennoNo.Effets.EffetDeLaFenetre.Fermeture => ClosingState(progression, transitionLegere),
            RennoNo.Effets.EffetDeLaFenetre.Plongee => DivingState(progression, transitionLegere),
            RennoNo.Effets.EffetDeLaFenetre.Retour => ReturnState(progression, transitionLegere),
            _ => EasingCurve.ImageNette
        };
    }

    /// <summary>
    /// Interpole en douceur entre 0 et 1 lorsque <paramref name="valeur"/> va de <paramref name="debut"/> à <paramref name="fin"/>.
    /// </summary>
    public static double SmoothStep(double debut, double fin, double valeur)
    {
        // A NaN progression returns 0, the start of every window, so NaN never reaches the frame
        // members.
        if (double.IsNaN(valeur))
        {
            return 0;
        }

        // The clamp makes values before debut give 0 and values after fin give 1. The polynomial
        // 3t² − 2t³ has zero slope at both ends: t = 0.5 gives 0.5 and t = 0.25 gives 0.15625.
        double t = Math.Clamp((valeur - debut) / (fin - debut), 0, 1);

        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Élève la valeur au cube.
    /// </summary>
    public static double Cube(double valeur)
    {
        // Used after SmoothStep to give a ramp a slow start: 0.5 becomes 0.125.
        return valeur * valeur * valeur;
    }

    /// <summary>
    /// Applique une courbe cubique décélérée.
    /// </summary>
    public static double EaseOutCubic(double valeur)
    {
        // The mirror of Cube, with a fast start and slow finish: 0.5 becomes 0.875. The input is
        // not clamped here.
        return 1 - Math.Pow(1 - valeur, 3);
    }
    #endregion
}

/// <summary>
/// Contient les aspects visuels de l'animation d'une frame.
/// </summary>
/// <param name="Flottement">
/// Une valeur de flottement de la scène sur l'axe Y.
/// </param>
/// <param name="Balancement">
/// Une valeur de balancement de la scène sur l'axe X.
/// </param>
/// <param name="Zoom">
/// Une valeur de zoom de la scène.
/// </param>
/// <param name="Halo">
/// La valeur d'opacité de l'ombre plongé du logo.
/// </param>
/// <param name="EchelleDuHalo">
/// Une valeur de "remplissage" pour l'ombre du logo.
/// </param>
/// <param name="Survol">
/// Une valeur de survol pour ajouter un éclairage.
/// </param>
/// <param name="Pression">
/// Une valeur de pression pour réduire la scène.
/// </param>
/// <param name="Temps">
/// Le temps écoulé depuis le début de l'exécution.
/// </param>
/// <param name="Eteint">
/// Une valeur d'extinction pour animer la scène en echo à une sélection.
/// </param>
/// <param name="Reflet">
/// Une valeur pour "balayer" un reflet lumineux sur le logo de la scène.
/// </param>
/// <param name="Eclat">
/// Une valeur de netteté d'une lumière.
/// </param>
/// <param name="Eclair">
/// Une valeur d'éclair appliqué sur le logo survolé.
/// </param>
/// <param name="Illumination">
/// Une valeur d'éclairage spontanée appliqué sur le logo.
/// </param>
public readonly record struct AnimationFrame(
    float Flottement,
    float Balancement,
    float Zoom,
    float Halo,
    float EchelleDuHalo,
    float Survol,
    float Pression,
    float Temps,
    float Eteint,
    float Reflet,
    float Eclat,
    float Eclair = 0,
    float Illumination = 0)
{
    /// <summary>
    /// Une valeur de flottement de la scène sur l'axe Y.
    /// </summary>
    public float Flottement { get; init; } = Flottement;

    /// <summary>
    /// Une valeur de balancement de la scène sur l'axe X.
    /// </summary>
    public float Balancement { get; init; } = Balancement;

    /// <summary>
    /// Une valeur de zoom de la scène.
    /// </summary>
    public float Zoom { get; init; } = Zoom;

    /// <summary>
    /// La valeur d'opacité de l'ombre plongée du logo.
    /// </summary>
    public float Halo { get; init; } = Halo;

    /// <summary>
    /// Une valeur de "remplissage" pour l'ombre du logo.
    /// </summary>
    public float EchelleDuHalo { get; init; } = EchelleDuHalo;

    /// <summary>
    /// Une valeur de survol pour ajouter un éclairage.
    /// </summary>
    public float Survol { get; init; } = Survol;

    /// <summary>
    /// Une valeur de pression pour réduire la scène.
    /// </summary>
    public float Pression { get; init; } = Pression;

    /// <summary>
    /// Le temps écoulé depuis le début de l'exécution.
    /// </summary>
    public float Temps { get; init; } = Temps;

    /// <summary>
    /// Une valeur d'extinction pour animer la scène en echo à une sélection.
    /// </summary>
    public float Eteint { get; init; } = Eteint;

    /// <summary>
    /// Une valeur pour "balayer" un reflet lumineux sur le logo de la scène.
    /// </summary>
    public float Reflet { get; init; } = Reflet;

    /// <summary>
    /// Une valeur de netteté d'une lumière.
    /// </summary>
    public float Eclat { get; init; } = Eclat;

    /// <summary>
    /// Une valeur d'éclair appliqué sur le logo survolé.
    /// </summary>
    public float Eclair { get; init; } = Eclair;

    /// <summary>
    /// Une valeur d'éclairage spontané appliqué sur le logo.
    /// </summary>
    public float Illumination { get; init; } = Illumination;

    /// <summary>
    /// La transition de l'application finalisé.
    /// </summary>
    public static AnimationFrame Finale { get; } = new(0, 0, 1, 0.75f, 1, 0, 0, 0, 0, -1, -1, 0, 0);
}
