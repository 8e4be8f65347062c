using System;
using System.Collections.Generic;
using Buffers;
using RennoNo.Effets;

namespace App.Effects {
/// <summary>Horloge des effets vivants : tient la liste des effets, les
/// raisons de gel, et demande un réveil quand quelque chose change.</summary>
public sealed class EffectScheduler {
  public const int DefaultFrameLimit = 30;

  public static readonly TimeSpan FrameSlack = TimeSpan.FromMilliseconds(2);

  /// <summary>Durée sans activité avant le gel pour inactivité.</summary>
  public static readonly TimeSpan InactivityLimit = TimeSpan.FromSeconds(1.5);

  /// <summary>Durée sans exercice avant le repos.</summary>
  public static readonly TimeSpan IdleDuration = TimeSpan.FromSeconds(60);

  private readonly TimeProvider Source;
  private readonly List<IEffetVivant> Effets = [];
  private readonly Dictionary<IEffetVivant, double> ÉtatsConservés = [];

  // Copie de la liste des effets, renouvelée à chaque ajout ou retrait.
  private IEffetVivant[] Fixés = [];
  private readonly long Origine;

  private long? DebutInactivite;
  private bool FenetreReduite;
  private bool FenetreCachee;
  private bool ReductionDuMouvement;
  private bool Endormi;
  private bool EffetsFiges;

  /// <summary>L'instant du dernier exercice.</summary>
  private long DernierExercice;

  private long CompteImages;
  private long CompteBattements;
  private double ReveilPrevu = double.PositiveInfinity;

  public EffectScheduler(TimeProvider temps) {
    ArgumentNullException.ThrowIfNull(temps);
    Source = temps;
    Origine = temps.GetTimestamp();
    DernierExercice = Origine;
  }

  /// <summary>Levé quand l'affichage doit se réveiller.</summary>
  public event EventHandler? ReveilDemande;

  /// <summary>Secondes écoulées depuis la création.</summary>
  public double Maintenant => Source.GetElapsedTime(Origine).TotalSeconds;

  /// <summary>La source du temps.</summary>
  public TimeProvider Temps => Source;

  public long ImagesDonnees {
    get => CompteImages;
    private set => CompteImages = value;
  }

  public long BattementsRecus {
    get => CompteBattements;
    private set => CompteBattements = value;
  }

  public double ProchainReveil {
    get => ReveilPrevu;
    private set => ReveilPrevu = value;
  }

  public bool MouvementReduit {
    get => ReductionDuMouvement;
    set => SetFlag(ref ReductionDuMouvement, value);
  }

  /// <summary>Ce qui gèle les effets en ce moment.</summary>
  public RaisonsDuGel FreezeReasons {
    get {
      var Résultat = RaisonsDuGel.None;
      if (FenetreReduite)
        Résultat |= RaisonsDuGel.Reduite;
      if (FenetreCachee)
        Résultat |= RaisonsDuGel.Cachee;
      if (DebutInactivite is { } Debut && Source.GetElapsedTime(Debut) >= InactivityLimit)
        Résultat |= RaisonsDuGel.Inactive;
      if (ReductionDuMouvement)
        Résultat |= RaisonsDuGel.MouvementReduit;
      return Résultat;
    }
  }

  /// <summary>Vrai quand rien ne gèle les effets.</summary>
  public bool Vivante => FreezeReasons == RaisonsDuGel.None;

  /// <summary>Vrai quand rien ne s'est passé depuis <see cref="IdleDuration"/>.</summary>
  public bool AuRepos => Source.GetElapsedTime(DernierExercice) >= IdleDuration;

  /// <summary>Temps restant avant le repos.</summary>
  public TimeSpan TempsAvantLeRepos {
    get {
      var Restant = IdleDuration - Source.GetElapsedTime(DernierExercice);
      return Restant < TimeSpan.Zero ? TimeSpan.Zero : Restant;
    }
  }

  /// <summary>Temps restant avant le gel pour inactivité, null si aucun
  /// n'est en cours ou s'il est déjà atteint.</summary>
  public TimeSpan? TempsAvantLeGelInactif {
    get {
      if (DebutInactivite is not { } Debut)
        return null;
      var Restant = InactivityLimit - Source.GetElapsedTime(Debut);
      return Restant <= TimeSpan.Zero ? null : Restant;
    }
  }

  /// <summary>Note un exercice ; réveille l'affichage s'il était au repos.</summary>
  public void Touch() {
    var PriseAuRepos = AuRepos;
    DernierExercice = Source.GetTimestamp();
    if (PriseAuRepos)
      RaiseWakeRequested();
  }

  /// <summary>Ajoute un effet vivant, une seule fois.</summary>
  public void AddEffect(IEffetVivant Effet) {
    ArgumentNullException.ThrowIfNull(Effet);
    if (Effets.Contains(Effet))
      return;
    Effets.Add(Effet);
    Fixés = [.. Effets];
    Endormi = false;
    RaiseWakeRequested();
  }

  /// <summary>Retire un effet et son état conservé.</summary>
  public void RemoveEffect(IEffetVivant Effet) {
    if (Effets.Remove(Effet))
      Fixés = [.. Effets];
    ÉtatsConservés.Remove(Effet);
  }

  /// <summary>Indique si la fenêtre est réduite.</summary>
  public void SetReduced(bool Reduit) => SetFlag(ref FenetreReduite, Reduit);

  /// <summary>Indique si la fenêtre est cachée.</summary>
  public void SetHidden(bool Cachee) => SetFlag(ref FenetreCachee, Cachee);

  /// <summary>Indique si l'utilisateur est actif.
  ///
  /// <para>Actif, l'inactivité est oubliée et l'affichage réveillé ; inactif,
  /// le décompte du gel pour inactivité commence.</para></summary>
  public void SetActive(bool Attentif) {
    if (Attentif) {
      DebutInactivite = null;
      DernierExercice = Source.GetTimestamp();
      Endormi = false;
      RaiseWakeRequested();
      return;
    }
    if (!DebutInactivite.HasValue) {
      DebutInactivite = Source.GetTimestamp();
      RaiseWakeRequested();
    }
  }

  /// <summary>Lève <see cref="ReveilDemande"/>.</summary>
  public void RaiseWakeRequested() {
    ReveilDemande?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Demande une nouvelle image.</summary>
  public void RequestRedraw() {
    Endormi = false;
    RaiseWakeRequested();
  }

  /// <summary>Un battement : chaque effet dû reçoit son image. Gelée, l'horloge fige une fois
  /// les effets non exemptés et ne bat plus que les exemptés.</summary>
  ///
  /// <returns>Le délai avant le battement suivant, en millisecondes ; 0 pour se taire.</returns>
  public int Battre() {
    CompteBattements++;
    var Instant = Maintenant;
    var Gelee = !Vivante;
    if (Gelee && !EffetsFiges) {
      FreezeEffects(false);
      EffetsFiges = true;
    } else if (!Gelee) {
      EffetsFiges = false;
    }
    var Cadence = 0;
    var Prochain = double.PositiveInfinity;
    foreach (var Effet in Fixés) {
      if (Gelee && Effet is not ExemptEffect)
        continue;
      var Images = Effet.ImagesParSeconde(Instant);
      if (Images > 0 || Effet.ProchaineImage(Instant) <= Instant) {
        Effet.Battre(Instant);
        CompteImages++;
      }
      Cadence = Math.Max(Cadence, Effet.ImagesParSeconde(Instant));
      Prochain = Math.Min(Prochain, Effet.ProchaineImage(Instant));
    }
    ProchainReveil = Prochain;
    if (Cadence > 0)
      return Math.Max(1, 1000 / Math.Min(Cadence, DefaultFrameLimit));
    var Delai = double.IsFinite(Prochain) ? Math.Max(1, (Prochain - Instant) * 1000) : double.PositiveInfinity;
    if (TempsAvantLeGelInactif is { } AvantLeGel)
      Delai = Math.Min(Delai, AvantLeGel.TotalMilliseconds + 1);
    Endormi = double.IsPositiveInfinity(Delai);
    return Endormi ? 0 : (int)Math.Min(int.MaxValue, Math.Ceiling(Delai));
  }

  /// <summary>Fige les effets et oublie leur état conservé ; les effets
  /// exemptés seulement si demandé.</summary>
  private void FreezeEffects(bool AussiLesEffetsExemptes) {
    foreach (var Effet in Fixés) {
      if (AussiLesEffetsExemptes || Effet is not ExemptEffect) {
        Effet.Figer();
        ÉtatsConservés.Remove(Effet);
      }
    }
  }

  private void SetFlag(ref bool Cible, bool Valeur) {
    if (Cible == Valeur)
      return;
    Cible = Valeur;
    Endormi = false;
    RaiseWakeRequested();
  }
}
}
