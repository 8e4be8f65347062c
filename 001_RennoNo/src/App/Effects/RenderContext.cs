using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Rendering;
using RennoNo.Effets;
using SkiaSharp;

namespace App.Effects {
public static class RenderContext {
  /// <summary>L'horloge partagée de l'app.</summary>
  public static EffectScheduler Horloge {
    get => horloge;
    set => horloge = value;
  }

  /// <summary>Ce qui retient le mouvement.</summary>
  public static RegimeDuTitre Regime => regime;

  /// <summary>L'instant d'origine des reflets, NaN tant qu'il n'est pas fixé.</summary>
  public static double OrigineDesReflets {
    get => origineDesReflets;
    private set => origineDesReflets = value;
  }

  /// <summary>Indique que l'app tourne sous le rendu logiciel.</summary>
  public static bool RenduLogiciel {
    get => renduLogiciel;
    set => renduLogiciel = value;
  }

  /// <summary>Ajoute ou retire une cause du régime du titre.</summary>
  public static void SetRegime(RegimeDuTitre Cause, bool Maintenant) {
    var Nouveau = Maintenant
        ? regime | Cause
        : regime & ~Cause;
    if (Nouveau == regime)
      return;
    regime = Nouveau;
    Horloge.RequestRedraw();
  }

  /// <summary>Fixe l'origine des reflets.
  ///
  /// <para>Au premier appel seulement, et l'origine reste fixe ensuite.</para></summary>
  ///
  /// <param name="Instant">Un instant de l'horloge, en secondes.</param>
  public static void InitReflectionOrigin(double Instant) {
    if (double.IsNaN(OrigineDesReflets))
      OrigineDesReflets = Instant;
  }

  /// <summary>Ramène un instant au temps des reflets.</summary>
  ///
  /// <param name="Instant">Le temps en cours, en secondes.</param>
  ///
  /// <returns>Le temps écoulé depuis l'origine des reflets.</returns>
  public static double ToReflectionTime(double Instant)
    => Instant - OrigineDesReflets;

  /// <summary>Déclare un Visual dans l'ordre de l'affichage.</summary>
  public static void RegisterVisual(Visual Visuel) {
    if (!visuels.Contains(Visuel))
      visuels.Add(Visuel);
  }

  /// <summary>Retire un Visual de l'ordre de l'affichage.</summary>
  public static void UnregisterVisual(Visual Visuel) => visuels.Remove(Visuel);

  /// <summary>Donne le tour à un Visual, tour après tour.
  ///
  /// <para>Seuls les visibles comptent pour ces tours. Si aucun n'est
  /// visible, personne n'a le tour.</para></summary>
  public static bool IsVisualAtTick(Visual Visuel, long Cycle) {
    var Vivants = 0;
    foreach (var Enregistré in visuels)
      if (Enregistré.IsEffectivelyVisible)
        Vivants++;
    if (Vivants == 0 || Cycle < 0)
      return false;
    var Tour = Cycle % Vivants;
    foreach (var Enregistré in visuels) {
      if (!Enregistré.IsEffectivelyVisible)
        continue;
      if (Tour == 0)
        return ReferenceEquals(Enregistré, Visuel);
      Tour--;
    }
    return false;
  }

  private static RegimeDuTitre regime;
  private static readonly List<Visual> visuels = [];
  private static volatile bool renduLogiciel;
  private static double origineDesReflets = double.NaN;
  private static EffectScheduler horloge = new(TimeProvider.System);
}

/// <summary>Peint sur une surface en contenant les erreurs du dessin.</summary>
public sealed class SafeCanvasPainter {
  /// <summary>Vrai dès qu'un dessin a échoué : plus rien n'est peint ensuite.</summary>
  public bool Eteint => eteint;

  /// <summary>Peint en restaurant l'état de la surface quoi qu'il arrive.
  ///
  /// <para>La première erreur éteint le peintre ; elle n'est signalée
  /// qu'une fois.</para></summary>
  ///
  /// <param name="Surface">Non null.</param>
  /// <param name="Peindre">Non null.</param>
  /// <param name="SiDerangement">Non null, reçoit l'exception renvoyée par le dessin.</param>
  ///
  /// <returns>Si le dessin s'est achevé sans dérangement.</returns>
  public bool DrawSafely(SKCanvas Surface, Action<SKCanvas> Peindre,
      Action<Exception> SiDerangement) {
    ArgumentNullException.ThrowIfNull(Surface);
    ArgumentNullException.ThrowIfNull(Peindre);
    ArgumentNullException.ThrowIfNull(SiDerangement);
    if (eteint)
      return false;
    var ANiveauDepart = Surface.Save();
    try {
      Peindre(Surface);
      return true;
    } catch (Exception Derangement) {
      eteint = true;
      if (Interlocked.Exchange(ref signale, 1) == 0)
        SiDerangement(Derangement);
      return false;
    } finally {
      Surface.RestoreToCount(ANiveauDepart);
    }
  }

  private volatile bool eteint;
  private int signale;
}
}
