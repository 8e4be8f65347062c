/*
 * Chooses how each side of a card column should animate when its cards change, and tracks the
 * timing of those animations for the left and right sides. ComputeColumnMovement compares card
 * bounds before and after a change to pick a movement. StartTransition records one movement per
 * side and resumes from the progress of any movement it interrupts. MarkStarted stamps the start
 * time of sides still waiting, and Snapshot, IsMoving and TryFinish read progress from the time
 * passed in. The fold flag set by the last transition chooses the durations for both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using static RennoNo.Effets.MouvementDUneColonne;
using RennoNo.Effets;

namespace App.Effects;

public sealed class ColumnAnimator
{
    public const  double LongDuration   = 0.7; // Durée d'apparition de l'entrée d'une nouvelle carte
    public const  double ShortDuration  = 0.35;
    /// <summary>
    /// Used for both entry and exit of either side whenever the last transition was started with
    /// repli.
    /// </summary>
    public const  double RepliDuration  = 0.3;
    /// <summary>
    /// Entry and exit duration of a Retaille outside fold mode.
    /// </summary>
    public const  double ResizeDuration = 0.35;
    /// <summary>
    /// ClampedProgress divides by this, so a non-fold progress reaches 1 once it passes 0.25.
    /// </summary>
    public const  double EnterDelay     = 0.25;
    public const  double ExitWindow     = 0.6; // Durée avant de considérer que l'apparition n'arrive pas à être complétée

    /// <summary>
    /// Index 0 is the left side and index 1 the right; both start at rest with Numero -1.
    /// </summary>
    private readonly SideState[] _etats = new[] { SideState.Repos, SideState.Repos };
    /// <summary>
    /// Raised by each accepted StartTransition, so the first transition gets 0; Reset leaves it
    /// unchanged.
    /// </summary>
    private          int         _numero = -1;
    /// <summary>
    /// Fold flag of the last started transition; Durees reads it for both sides, so it also changes
    /// the durations of a side still running from an earlier transition.
    /// </summary>
    private          bool        _repli;
    /// <summary>
    /// Set by StartTransition and cleared only by Reset, so IsBusy stays true after the animation
    /// ends until TryFinish runs.
    /// </summary>
    private          bool        _enCours;

    public int Numero => _numero;

    /// <summary>
    /// Both lists non-empty gives Change when the change flag is set and the bounds differ, else
    /// CedeSaPlace when a retreat starts without change and a card is new, else Retaille when
    /// resizing without change and the bounds differ, else Aucun. Cards gone gives SeRetire when a
    /// retreat starts or a resize is asked without change, else Disparait. Cards from nothing gives
    /// Apparait, and both empty gives Aucun. Example: one card before, none after, retaille true,
    /// change false gives SeRetire.
    /// </summary>
    public static MouvementDUneColonne ComputeColumnMovement(IReadOnlyList<CardEdgeBounds> avant, IReadOnlyList<CardEdgeBounds> apres, bool change, bool retaille = false, RetraitDUnCote retrait = RetraitDUnCote.Aucun)
    {
        ArgumentNullException.ThrowIfNull(avant);
        ArgumentNullException.ThrowIfNull(apres);

        bool avaitDesCartes = avant.Count > 0,
             aDesCartes     = apres.Count > 0;

        return avaitDesCartes ? aDesCartes ? change && !SontIdentiques(avant, apres)                                      ? Change
                                           : retrait == RetraitDUnCote.Commence && !change && ContientUneNouvelle(avant, apres) ? CedeSaPlace
                                           : retaille && !change && !SontIdentiques(avant, apres)                       ? Retaille
                                           :                                                                              Aucun
                                           : (retrait == RetraitDUnCote.Commence || retaille) && !change ? SeRetire
                                                                                                       : Disparait
                              : aDesCartes ? Apparait
                                           : Aucun;
    }

    /// <summary>
    /// Copies the matching cards in input order into a new list, so later edits to the input do not
    /// reach the result; no match gives an empty list.
    /// </summary>
    public static IReadOnlyList<CardEdgeBounds> FilterBySide(IReadOnlyList<CardEdgeBounds> cartes, CoteDUneCarte cote)
    {
        ArgumentNullException.ThrowIfNull(cartes);

        List<CardEdgeBounds> resultat = new();
        resultat.AddRange(cartes.Where(carte => carte.Cote == cote));
        return new ListReadOnlyWrapper<CardEdgeBounds>(resultat);
    }

    /// <summary>
    /// Rests on ColumnTransition.AuRepos, evaluated on the progress of both sides at this time.
    /// </summary>
    public bool IsMoving(double temps)
    {
        return !Snapshot(temps).AuRepos;
    }

    /// <summary>
    /// Also true after both sides have finished, until TryFinish or Reset clears the in-progress
    /// flag.
    /// </summary>
    public bool IsBusy(double temps)
    {
        return IsMoving(temps) || _enCours;
    }

    public bool HasWaitingSide(double temps)
    {
        return _etats.Any(etat => etat.IsWaiting(temps));
    }

    /// <summary>
    /// A side is in transit until both its entry and exit progress reach 1; a side at rest reports
    /// (1, 1) and is never in transit, and any value other than Gauche or Droite gives false.
    /// </summary>
    public bool IsSideInTransit(CoteDUneCarte cote, double temps)
    {
        return cote switch
               {
                   CoteDUneCarte.Gauche => !_etats[0].IsComplete(temps, Durees(_etats[0].Nature)),
                   CoteDUneCarte.Droite => !_etats[1].IsComplete(temps, Durees(_etats[1].Nature)),
                   _ => false,
               };
    }

    /// <summary>
    /// Returns false and changes nothing when both movements are Aucun. Otherwise movements are
    /// adjusted and origins computed from the old side states and old fold flag before the new ones
    /// are written, so an interrupted animation resumes where it is. A side whose movement is Aucun
    /// keeps its previous state, including its old Numero.
    /// </summary>
    public bool StartTransition(double                     temps,
                                MouvementDUneColonne       gauche,
                                MouvementDUneColonne       droite,
                                bool                       repli,
                                bool                       repliGauche    = false,
                                bool                       repliDroite    = false,
                                bool                       forceGauche    = false,
                                bool                       forceDroite    = false,
                                bool                       sansAjustement = false)
    {
        if (gauche == Aucun && droite == Aucun)
            return false;

        ++_numero;

        // A side is kept when forced or folded; a kept side is not turned into CedeSaPlace and may
        // resume an entry from a running retreat.
        bool gardeGauche = forceGauche | repliGauche,
             gardeDroite = forceDroite | repliDroite;

        // With sansAjustement the requested movements are used as given.
        if (sansAjustement is false)
        {
            gauche = AjusterMouvement(0, gauche, gardeGauche, temps);
            droite = AjusterMouvement(1, droite, gardeDroite, temps);
        }

        (double entreeGauche, double sortieGauche) = CalculerOrigines(0, gauche, gardeGauche, temps, repli);
        (double entreeDroite, double sortieDroite) = CalculerOrigines(1, droite, gardeDroite, temps, repli);


        // Demande is the request time and Debut stays NaN until MarkStarted; Retaille and
        // CedeSaPlace are always marked as folded on their side.
        if (gauche != Aucun)
            _etats[0] = new SideState(gauche,
                                      temps,
                                      Debut:  double.NaN,
                                      Numero: _numero,
                                      Repli:  repliGauche || gauche is Retaille or CedeSaPlace,
                                      entreeGauche,
                                      sortieGauche);

        if (droite != Aucun)
            _etats[1] = new SideState(droite,
                                      temps,
                                      Debut:  double.NaN,
                                      Numero: _numero,
                                      Repli:  repliDroite || droite is Retaille or CedeSaPlace,
                                      entreeDroite,
                                      sortieDroite);

        // Written last because AjusterMouvement, CalculerOrigines and Durees above must still see
        // the previous flag.
        _repli   = repli;
        _enCours = true;

        return true;
    }

    /// <summary>
    /// Turns an Apparait into CedeSaPlace when the side is not kept and is still retreating
    /// (SeRetire or CedeSaPlace with exit progress under 1), so the running exit goes on while the
    /// new card enters; any other movement is returned unchanged.
    /// </summary>
    private MouvementDUneColonne AjusterMouvement(int index, MouvementDUneColonne mouvement, bool garde, double temps)
    {
        SideState etat = _etats[index];

        bool cede = mouvement == Apparait && !garde &&
                    etat.Nature is SeRetire or CedeSaPlace;

        return cede && etat.GetProgress(temps, Durees(etat.Nature)).Item2 < 1
                   ? CedeSaPlace
                   : mouvement;
    }

    /// <summary>
    /// Gives the (entry, exit) progress the new movement starts from: a retreat over an unfinished
    /// entry starts its exit at ApplyEasing of that entry, a CedeSaPlace over an unfinished retreat
    /// keeps its exit progress, and a kept Apparait over an unfinished SeRetire starts its entry at
    /// ApplyEasing of that exit. Every other case starts at (0, 0).
    /// </summary>
    private (double, double) CalculerOrigines(int index, MouvementDUneColonne mouvement, bool garde, double temps, bool repli)
    {
        SideState etat = _etats[index];

        (double Entree, double Sortie) = etat.GetProgress(temps, Durees(etat.Nature));

        switch (mouvement)
        {
            case SeRetire:
                if (etat.Nature == Apparait && Entree < 1)
                    return (0, ApplyEasing(Entree, repli));
                break;
            case CedeSaPlace:
                if (etat.Nature == Apparait && Entree < 1)
                    return (0, ApplyEasing(Entree, repli));
                if (etat.Nature is SeRetire or CedeSaPlace
                 && Sortie < 1)
                    return (0, Sortie);
                break;
            case Apparait:
                // Uses the stored fold flag of the retreat being interrupted, not the repli of the
                // new transition.
                if (garde && etat.Nature == SeRetire && Sortie < 1)
                    return (ApplyEasing(Sortie, _repli), 0);
                break;
        }

        return (0,  0);
    }

    /// <summary>
    /// Only waiting sides get the start time; a side past ExitWindow keeps Debut NaN and
    /// GetProgress then counts from Demande plus ExitWindow.
    /// </summary>
    public void MarkStarted(double temps)
    {
        for (int index = 0;
             index < _etats.Length;
             index++)
            if (_etats[index]
                .IsWaiting(temps))
                _etats[index] = _etats[index] with {Debut = temps};
    }

    /// <summary>
    /// When nothing moves it always resets and returns whether a transition had been in progress,
    /// so a second call returns false.
    /// </summary>
    public bool TryFinish(double temps)
    {
        if (IsMoving(temps))
            return false;

        bool etaitEnCours = _enCours;

        Reset();

        return etaitEnCours;
    }

    /// <summary>
    /// Only Nature and Repli are cleared; Demande, Debut, Numero and origins stay, and _numero and
    /// _repli are untouched, so the next Snapshot still carries the last numbers.
    /// </summary>
    public void Reset()
    {
        _etats[0] = _etats[0] with
                    {
                        Nature = Aucun,
                        Repli  = false,
                    };

        _etats[1] = _etats[1] with
                    {
                        Nature = Aucun,
                        Repli  = false,
                    };

        _enCours = false;
    }

    /// <summary>
    /// Each side's progress uses the durations of its own movement; the ColumnTransition takes both
    /// entries before both exits.
    /// </summary>
    public ColumnTransition Snapshot(double temps)
    {
        (double entreeGauche, double sortieGauche) = _etats[0].GetProgress(temps, Durees(_etats[0].Nature));
        (double entreeDroite, double sortieDroite) = _etats[1].GetProgress(temps, Durees(_etats[1].Nature));

        return new ColumnTransition(entreeGauche, entreeDroite, sortieGauche, sortieDroite,
                                    _repli,
                                    _etats[0].Numero, _etats[1].Numero,
                                    _etats[0].Nature, _etats[1].Nature,
                                    _etats[0].Repli,  _etats[1].Repli);
    }

    /// <summary>
    /// Inputs outside 0 to 1 are clamped first; 0.5 gives 1 - 0.5³ = 0.875.
    /// </summary>
    public static double EaseOutCubic(double valeur)
    {
        double borne = Math.Clamp(valeur, 0, 1);

        return 1 - Math.Pow(1 - borne, 3);
    }

    /// <summary>
    /// Reverses EaseOutCubic on 0 to 1: 0.875 gives 1 - ∛0.125 = 0.5.
    /// </summary>
    public static double EaseOutCubicInverse(double valeur)
    {
        return 1 - Math.Cbrt(1 - Math.Clamp(valeur, 0, 1));
    }

    // Inverse le sens de l'easing
    public static double ApplyEasing(double valeur, bool repli)
    {
        // Maps a progress to the matching start in the other direction: in fold mode linearly (0.3
        // gives 0.7), otherwise so the eased result is the complement, e.g. 0.5 eases to 0.875,
        // its complement 0.125 inverts to about 0.044, and EaseOutCubic of that is back at 0.125.
        double borne = Math.Clamp(valeur, 0, 1);

        return repli ? 1 - borne : EaseOutCubicInverse(1 - EaseOutCubic(borne));
    }

    /// <summary>
    /// In fold mode only clamps; otherwise scales by EnterDelay and caps at 1, e.g. 0.1 gives 0.4
    /// and anything from 0.25 up gives 1.
    /// </summary>
    public static double ClampedProgress(double valeur, bool repli)
    {
        double borne = Math.Clamp(valeur, 0, 1);

        return repli ? borne : Math.Min(1, borne / EnterDelay);
    }

    /// <summary>
    /// Order-sensitive: the same cards in another order count as different.
    /// </summary>
    private static bool SontIdentiques(IReadOnlyList<CardEdgeBounds> avant, IReadOnlyList<CardEdgeBounds> apres)
    {
        if (avant.Count != apres.Count)
            return false;

        for (int index = 0; index < avant.Count; index++)
            if (!SontEgales(avant[index],
                            apres[index]))
                return false;

        return true;
    }

    /// <summary>
    /// True when at least one card after has no equal card before; every pair is compared, and an
    /// empty after list gives false.
    /// </summary>
    private static bool ContientUneNouvelle(IReadOnlyList<CardEdgeBounds> avant, IReadOnlyList<CardEdgeBounds> apres)
    {
        return apres.Any(nouvelle => !avant.Any(ancienne => SontEgales(ancienne,
                                                                       nouvelle)));
    }

    /// <summary>
    /// Equal means same side and all four edges equal after rounding to one decimal.
    /// </summary>
    private static bool SontEgales(CardEdgeBounds premiere, CardEdgeBounds seconde)
    {
        return premiere.Cote == seconde.Cote &&
               Egal(premiere.Bornes.Left,   seconde.Bornes.Left) &&
               Egal(premiere.Bornes.Top,    seconde.Bornes.Top) &&
               Egal(premiere.Bornes.Right,  seconde.Bornes.Right) &&
               Egal(premiere.Bornes.Bottom, seconde.Bornes.Bottom);
    }

    /// <summary>
    /// Rounding, not distance, decides: 10.02 and 10.04 both round to 10.0 and match, while 10.04
    /// and 10.06 round to 10.0 and 10.1 and do not, though just as close.
    /// </summary>
    private static bool Egal(float premier, float second)
    {
        return MathF.Round(premier, 1).Equals(MathF.Round(second, 1));
    }

    /// <summary>
    /// Returns (entry, exit) durations. In fold mode every movement uses RepliDuration for both;
    /// otherwise Retaille uses ResizeDuration, SeRetire and CedeSaPlace use LongDuration for both,
    /// and all others enter over LongDuration and exit over 0.35.
    /// </summary>
    private (double, double) Durees(MouvementDUneColonne mouvement)
    {
        if (!_repli)
            return mouvement switch
                   {
                       Retaille                => (ResizeDuration, ResizeDuration),
                       SeRetire or CedeSaPlace => (LongDuration,   LongDuration),
                       _                       => (LongDuration,   0.35)
                   };

        return (RepliDuration, RepliDuration);
    }

    /// <summary>
    /// Immutable timing record for one side; ColumnAnimator replaces it whole, using with to change
    /// single fields.
    /// </summary>
    private readonly struct SideState : IEquatable<SideState>
    {
        /// <summary>
        /// The rest state: no movement, never requested, Numero -1.
        /// </summary>
        public static SideState Repos { get; } = new(Nature: Aucun,
                                                     Demande: double.NaN,
                                                     Debut: double.NaN,
                                                     Numero: -1);

        public SideState(MouvementDUneColonne Nature,
                         double               Demande,
                         double               Debut,
                         int                  Numero,
                         bool                 Repli             = false,
                         double               OrigineDeLEntree  = 0,
                         double               OrigineDeLaSortie = 0)
        {
            this.Nature            = Nature;
            this.Demande           = Demande;
            this.Debut             = Debut;
            this.Numero            = Numero;
            this.Repli             = Repli;
            this.OrigineDeLEntree  = OrigineDeLEntree;
            this.OrigineDeLaSortie = OrigineDeLaSortie;
        }

        public MouvementDUneColonne Nature { get; init; }
        public double               Demande { get; init; }
        public double               Debut { get; init; }
        public int                  Numero { get; init; }
        public bool                 Repli { get; init; }
        public double               OrigineDeLEntree { get; init; }
        public double               OrigineDeLaSortie { get; init; }

        /// <summary>
        /// With Demande 2.0 and no start, the side is waiting at 2.5 but no longer at 2.6 or later.
        /// </summary>
        public bool IsWaiting(double temps)
        {
            return Nature != Aucun &&
                   double.IsNaN(Debut) &&
                   temps - Demande < ExitWindow; // Après ce délai, on considère que la carte ne va pas s'afficher.
        }

        public bool IsComplete(double temps, (double, double) duree)
        {
            (double entree, double sortie) = GetProgress(temps, duree);

            return entree >= 1 && sortie >= 1;
        }

        /// <summary>
        /// A side at rest reports (1, 1). Time counts from Debut, or from Demande plus ExitWindow
        /// if never started, and never goes negative; a part the movement does not use reports 1,
        /// e.g. Apparait has no exit and Disparait no entry.
        /// </summary>
        public (double, double) GetProgress(double temps, (double, double) duree)
        {
            if (Nature == Aucun)
                return (1, 1);

            double depart = double.IsNaN(Debut)
                                ? Demande + ExitWindow
                                : Debut;

            double ecoule = Math.Max(0,
                                     temps - depart);

            bool aUneEntree = Nature
                                  is Apparait
                                  or      Change
                                  or      Retaille
                                  or      CedeSaPlace,
                 aUneSortie = Nature
                                  is Disparait
                                  or Change
                                  or Retaille
                                  or SeRetire
                                  or CedeSaPlace;

            return (aUneEntree ? Progression(OrigineDeLEntree, ecoule, duree.Item1) : 1,
                    aUneSortie ? Progression(OrigineDeLaSortie, ecoule, duree.Item2) : 1);
        }

        /// <summary>
        /// Adds elapsed/duree to origine and snaps to 1 once the remaining time (1 - origine) *
        /// duree is reached, within 1e-9. Example: origine 0.2, duree 0.7, elapsed 0.28 gives 0.6,
        /// and 0.56 gives 1. A zero duration gives 1 at once, so no division by zero happens.
        /// </summary>
        private static double Progression(double origine, double ecoule, double duree)
        {
            return ecoule >= (1 - origine) * duree - 1e-9
                       ? 1
                       : Math.Clamp(origine + ecoule / duree,
                                    0,
                                    1);
        }

        /// <summary>
        /// Produces record-style text "SideState { Nature = ..., OrigineDeLaSortie = ... }", with
        /// numbers formatted in the current culture.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(nameof(SideState));
            stringBuilder.Append(" {");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always adds the space before the closing brace.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(" ");
            builder.Append(nameof(Nature));
            builder.Append(" = ");
            builder.Append(Nature.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(Demande));
            builder.Append(" = ");
            builder.Append(Demande.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(Debut));
            builder.Append(" = ");
            builder.Append(Debut.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(Numero));
            builder.Append(" = ");
            builder.Append(Numero.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(Repli));
            builder.Append(" = ");
            builder.Append(Repli.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(OrigineDeLEntree));
            builder.Append(" = ");
            builder.Append(OrigineDeLEntree.ToString());
            builder.Append(",");
            builder.Append(" ");
            builder.Append(nameof(OrigineDeLaSortie));
            builder.Append(" = ");
            builder.Append(OrigineDeLaSortie.ToString());
            return true;
        }

        public static bool operator != (SideState gauche, SideState droite)
        {
            return !(gauche == droite);
        }

        public static bool operator ==(SideState gauche, SideState droite)
        {
            return gauche.Equals(droite);
        }

        /// <summary>
        /// Combines the same seven fields that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = EqualityComparer<MouvementDUneColonne>.Default.GetHashCode(Nature);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Demande);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Debut);
            hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Numero);
            hashCode = hashCode * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Repli);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(OrigineDeLEntree);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(OrigineDeLaSortie);
            return hashCode;
        }

        public override bool Equals(object autre)
        {
            return autre is SideState etat && Equals(etat);
        }

        /// <summary>
        /// EqualityComparer&lt;double&gt;.Default treats NaN as equal to NaN, so two states not yet
        /// started match on Debut, unlike with ==.
        /// </summary>
        public bool Equals(SideState autre)
        {
            return EqualityComparer<MouvementDUneColonne>.Default.Equals(Nature, autre.Nature) &&
                   EqualityComparer<double>.Default.Equals(Demande, autre.Demande) &&
                   EqualityComparer<double>.Default.Equals(Debut, autre.Debut) &&
                   EqualityComparer<int>.Default.Equals(Numero, autre.Numero) &&
                   EqualityComparer<bool>.Default.Equals(Repli, autre.Repli) &&
                   EqualityComparer<double>.Default.Equals(OrigineDeLEntree, autre.OrigineDeLEntree) &&
                   EqualityComparer<double>.Default.Equals(OrigineDeLaSortie, autre.OrigineDeLaSortie);
        }

        /// <summary>
        /// Hands out all seven fields at once in declaration order.
        /// </summary>
        public void ReadAllFields(out MouvementDUneColonne nature, out double demande, out double debut, out int numero, out bool repli, out double origineDeLEntree, out double origineDeLaSortie)
        {
            nature            = Nature;
            demande           = Demande;
            debut             = Debut;
            numero            = Numero;
            repli             = Repli;
            origineDeLEntree  = OrigineDeLEntree;
            origineDeLaSortie = OrigineDeLaSortie;
        }
    }
}
