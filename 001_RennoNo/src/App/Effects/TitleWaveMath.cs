using System;

namespace App.Effects {
/// <summary>Calculs de temps de la vague, des pulsations et des éclats du
/// titre. Les instants sont en secondes.</summary>
  public static class TitleWaveMath {
public const double DefaultPeriod = 7;

public const double SegmentLength = 2.4;

public const double SecondSegment = 2.1;

public const double WaveLength = 1.3;

public const double WaveFraction = 1.1;

public const double WaveRepeat = 1.3;

public const double UnitLength = 1;

public const double EdgeWidth = 0.3;

private const double DebutDesSegments = 0.20000000000000018;

public const double BeatPeriod = 6;

/// <summary>État de la pulsation à l'instant donné.
///
/// <para>Au survol, la pulsation se répète dès la demi-seconde ; sinon elle
/// suit le segment de la vague en cours.</para></summary>
public static PulseState GetPulseState(double Instant, bool Survol) {
  if (Survol) {
    var Employeur = Instant - 0.5;
    if (double.IsNaN(Employeur) || Employeur < 0)
      return PulseState.Empty;
    return new PulseState(Employeur % 1.3 / WaveFraction, true, 0);
  }

  var DépartDuSegment = SegmentStart(Instant);
  if (double.IsNaN(DépartDuSegment))
    return PulseState.Empty;

  var Temps = (Instant - DépartDuSegment) / SegmentLength;
  if (!(Temps <= 1.3))
    return PulseState.Empty;

  return new PulseState(Temps, false, 0);
}

/// <summary>Prochain instant où l'état de la pulsation change.</summary>
///
/// <param name="Instant">L'instant en cours.</param>
/// <param name="Survol">Vrai pour la cadence du survol.</param>
public static double NextTick(double Instant, bool Survol) {
  if (double.IsNaN(Instant))
    return double.NaN;

  double Départ, Cadence;
  if (!Survol) {
    Départ = DebutDesSegments;
    Cadence = DefaultPeriod;
  } else {
    Départ = 0.5;
    Cadence = 1.3;
  }

  if (Instant < Départ)
    return Départ;
  return Départ + (Math.Floor((Instant - Départ) / Cadence) + 1) * Cadence;
}

/// <summary>Opacité du fondu qui suit chaque segment de la vague.</summary>
///
/// <param name="Instant">L'instant en cours.</param>
public static double GetFadeAlpha(double Instant) {
  var Départ = SegmentStart(Instant);
  if (double.IsNaN(Départ))
    return 0;

  var Temps = (Instant - Départ - SegmentLength) / UnitLength;
  if (Temps <= 0 || Temps >= 1)
    return 0;
  if (Temps < EdgeWidth)
    return SmoothStep(Temps / EdgeWidth);
  return 1 - SmoothStep((Temps - EdgeWidth) / 0.7);
}

/// <summary>Début du prochain cycle, de 7 s en 7 s à partir de 2,6 s.</summary>
///
/// <param name="Instant">L'instant en cours.</param>
public static double NextCycleStart(double Instant) {
  if (double.IsNaN(Instant))
    return double.NaN;
  var Départ = 2.6;
  if (Instant < Départ)
    return Départ;
  return Départ + (Math.Floor((Instant - Départ) / DefaultPeriod) + 1) * DefaultPeriod;
}

/// <summary>Opacité de la lueur du survol.</summary>
public static double GetGlowAlpha(double Instant) {
  var Temps = Instant - 0.5;
  if (double.IsNaN(Temps) || Temps < 0)
    return 0;
  var Phase = Temps % 1.3 / WaveFraction;
  return 0.95 * SinePulse((Phase - 0.86) / 0.4);
}

/// <summary>Opacité de l'éclat qui revient toutes les 6 s.</summary>
public static double GetFlashAlpha(double Instant) {
  if (double.IsNaN(Instant) || Instant < 0)
    return 0;
  var Phase = Instant % 6 / 6;
  if (Phase < 0.82)
    return 0;
  if (Phase < 0.88)
    return 0.9 * SmoothStep((Phase - 0.82) / 0.06);
  return 0.9 * (1 - SmoothStep((Phase - 0.88) / 0.12));
}

/// <summary>Prochain début de segment, à 4,92 s dans chaque période de 6 s.</summary>
public static double NextSegmentStart(double Instant) {
  if (double.IsNaN(Instant))
    return double.NaN;
  var Départ = Instant < 0 ? 0 : Instant;
  var Fin = Math.Floor(Départ / 6) * 6 + 4.92;
  return Fin > Départ ? Fin : Fin + 6;
}

/// <summary>Demi-sinusoïde sur l'intervalle <c>]0, 1[</c>, nulle ailleurs.</summary>
public static double SinePulse(double Valeur) {
  if (Valeur <= 0 || Valeur >= 1)
    return 0;
  return Math.Sin(Math.PI * Valeur);
}

/// <summary>Début du segment de vague en cours, NaN avant le premier.</summary>
private static double SegmentStart(double Instant)
  => double.IsNaN(Instant) || Instant < DebutDesSegments
      ? double.NaN
      : DebutDesSegments + Math.Floor((Instant - DebutDesSegments) / DefaultPeriod) * DefaultPeriod;

/// <summary>Transition adoucie de 0 à 1.</summary>
private static double SmoothStep(double Valeur) {
  var Borne = Math.Clamp(Valeur, 0, 1);
  return Borne * Borne * (3 - 2 * Borne);
}
}
}
