using System;
using System.Collections.Generic;
using System.Text;

namespace App.Effects {
/// <summary>État d'une pulsation du titre : sa phase, si elle vient du
/// survol, et son appel. Voir <see cref="TitleWaveMath.GetPulseState(double, bool)"/>.</summary>
public readonly struct PulseState : IEquatable<PulseState> {
  /// <summary>Aucune pulsation.</summary>
  public static readonly PulseState Empty = new(-1, false, 0);

  /// <summary>Phase de la pulsation ; négative quand il n'y en a pas.</summary>
  public double Phase { get; init; }

  /// <summary>Vrai quand la pulsation vient du survol.</summary>
  public bool Survol { get; init; }

  /// <summary>Appel de la pulsation, 0 par défaut.</summary>
  public double Appel { get; init; }

  public PulseState(double Phase, bool Survol, double Appel = 0) {
    this.Phase = Phase;
    this.Survol = Survol;
    this.Appel = Appel;
  }

  /// <summary>Vrai quand il n'y a rien à montrer.</summary>
  public bool Vide => Phase < 0 && Appel <= 0;

  public override string ToString() {
    var SB = new StringBuilder();
    SB.Append(nameof(PulseState)).Append(" { ");
    if (PrintMembers(SB))
      SB.Append(' ');
    SB.Append('}');
    return SB.ToString();
  }

  private bool PrintMembers(StringBuilder SB) {
    SB.Append(nameof(Phase)).Append(" = ").Append(Phase)
      .Append(", ").Append(nameof(Survol)).Append(" = ").Append(Survol)
      .Append(", ").Append(nameof(Appel)).Append(" = ").Append(Appel)
      .Append(", ").Append(nameof(Vide)).Append(" = ").Append(Vide);
    return true;
  }

  public static bool operator !=(PulseState Gauche, PulseState Droite) => !(Gauche == Droite);
  public static bool operator ==(PulseState Gauche, PulseState Droite) => Gauche.Equals(Droite);

  public override int GetHashCode()
    => (EqualityComparer<double>.Default.GetHashCode(Phase)
          * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Survol))
      * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Appel);

  public override bool Equals(object? Objet) => Objet is PulseState S && Equals(S);
  public bool Equals(PulseState Autre)
    => EqualityComparer<double>.Default.Equals(Phase, Autre.Phase)
        && EqualityComparer<bool>.Default.Equals(Survol, Autre.Survol)
        && EqualityComparer<double>.Default.Equals(Appel, Autre.Appel);

  /// <summary>Désagrège l'état dans ses composants.</summary>
  public void Deconstruct(out double Phase, out bool Survol, out double Appel) {
    Phase = this.Phase;
    Survol = this.Survol;
    Appel = this.Appel;
  }
}
}
