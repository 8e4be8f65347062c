/*
 * Computes where a centred title, its subtitle, a rule and a small badge sit inside a window, and
 * carries the result as an immutable value. Create derives all eight stored fields from the window
 * size, the title's height-to-width ratio, an optional wall length and an optional width cap.
 * CorpsPastille, BasDeLaPastille and Bottom are recomputed from stored fields on each read.
 * Equality, hashing and deconstruction cover only the eight stored doubles.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Effects
{
/// <summary>Géométrie du titre centré dans une fenêtre, et des blocs qui le
/// suivent en dessous.</summary>
public readonly struct TitleLayout : IEquatable<TitleLayout> {
/// <summary>
/// The title width is capped at the window height times this factor, so the title never grows wider
/// than the window is tall.
/// </summary>
public const double UnitScale = 1;
public const double LineSpacingFactor = 0.75;
public const double DefaultSpacing = 12;
public const double SmallStep = 8;
public const double ShadowRatio = 0.012;
public const double StrokeRatio = 0.01935483870967742;
public const double MinStroke = 8.5;
public const double MaxStroke = 24;
public const double StrokeGapFactor = 1.3;
public const double PastilleFactor = 0.9;
public const double MinPastille = 10;
public const double SpacerUnit = 5;
public const double HalfFactor = 0.5;
public const double BottomPadding = 36;
public const double ExtraPadding = 6;
public const double RuleRatio = 0.16;
public const double MinRuleLength = 18;
public const double RuleStrokeFactor = 1.25;

/// <summary>Bord gauche du titre, en pixels logiques.</summary>
public double TitreX { get; init; }
/// <summary>Haut du titre, en pixels logiques.</summary>
public double TitreY { get; init; }
/// <summary>Largeur du titre, en pixels logiques.</summary>
public double TitreLargeur { get; init; }
/// <summary>Hauteur du titre, en pixels logiques.</summary>
public double TitreHauteur { get; init; }
/// <summary>Centre vertical du sous-titre.</summary>
public double SousTitreCentreY { get; init; }
/// <summary>Taille du corps du sous-titre.</summary>
public double CorpsSousTitre { get; init; }
/// <summary>Longueur du filet.</summary>
public double LongueurFilet { get; init; }
/// <summary>Bas du bloc supérieur : le sous-titre compris.</summary>
public double BlocBas { get; init; }

/// <summary>Bas de la pastille, au-dessus du titre.</summary>
public double BasDeLaPastille => TitreY - 5 - 0.5 * CorpsPastille;

/// <summary>
/// Stores the values as given, with no checks; only Create derives fields that are consistent with
/// each other.
/// </summary>
public TitleLayout(double TitreX, double TitreY, double TitreLargeur,
    double TitreHauteur, double SousTitreCentreY, double CorpsSousTitre,
    double LongueurFilet, double BlocBas) {
  this.TitreX = TitreX;
  this.TitreY = TitreY;
  this.TitreLargeur = TitreLargeur;
  this.TitreHauteur = TitreHauteur;
  this.SousTitreCentreY = SousTitreCentreY;
  this.CorpsSousTitre = CorpsSousTitre;
  this.LongueurFilet = LongueurFilet;
  this.BlocBas = BlocBas;
}

/// <summary>Bas du bloc du bas.</summary>
public double Bottom => BlocBas;

/// <summary>Taille de la pastille une fois remise à l'échelle.</summary>
public double CorpsPastille => Math.Max(MinPastille, PastilleFactor * CorpsSousTitre);

/// <summary>Calcule la géométrie du titre sans plafond de largeur.</summary>
    public static TitleLayout Create(double LargeurFenetre, double HauteurFenetre,
        double LongueurDesLiaisons, double LongueurDuMur)
      => Create(LargeurFenetre, HauteurFenetre, LongueurDesLiaisons,
          LongueurDuMur, double.PositiveInfinity);

/// <summary>Calcule la géométrie du titre, sa largeur plafonnée à
/// <paramref name="LongueurMaximaleDuFil"/>.</summary>
public static TitleLayout Create(double LargeurFenetre, double HauteurFenetre,
    double LongueurDesLiaisons, double LongueurDuMur,
    double LongueurMaximaleDuFil) {
  // A non-positive or NaN window size, or a non-positive ratio, returns default with every field
  // zero instead of throwing.
  if (LargeurFenetre <= 0 || HauteurFenetre <= 0 || LongueurDesLiaisons <= 0
      || double.IsNaN(LargeurFenetre) || double.IsNaN(HauteurFenetre))
    return default;
  // The subtitle size follows the height but stays within 8.5 to 24. For example, a height of 600
  // gives about 11.61.
  var CorpsSousTitre = Math.Clamp(StrokeRatio * HauteurFenetre,
      MinStroke, MaxStroke);
  var EcartSousTitre = CorpsSousTitre * StrokeGapFactor;
  var Ombre = ShadowRatio * HauteurFenetre;
  var TitreY = LineSpacingFactor * HauteurFenetre - 4;
  // Plafond is the lowest y the upper block may reach, which leaves 42 pixels above the bottom
  // edge.
  var Plafond = HauteurFenetre - BottomPadding - ExtraPadding;
  // The width is the smallest of the window height, the window width less a 48-pixel margin, and
  // the caller's cap.
  var TitreLargeur = Math.Min(Math.Min(UnitScale * HauteurFenetre,
      LargeurFenetre - 48), LongueurMaximaleDuFil);
  var Place = Plafond - TitreY - Ombre - EcartSousTitre;
  // If the title is too tall for the room left, the width shrinks so the block ends exactly at
  // Plafond. For example, with 800×600 and a ratio of 0.5, Place is 558 − 446 − 7.2 − 15.10 ≈
  // 89.70. Since 600 × 0.5 = 300 exceeds that, the width becomes 179.41 and the height 89.70.
  if (TitreLargeur * LongueurDesLiaisons > Place)
    TitreLargeur = Math.Max(0, Place / LongueurDesLiaisons);
  var TitreHauteur = TitreLargeur * LongueurDesLiaisons;
  // This centres the title horizontally. With the example above, (800 − 179.41) / 2 ≈ 310.30.
  var TitreX = (LargeurFenetre - TitreLargeur) / 2;
  // The subtitle is centred in the gap below the shadow, half the gap under the title's shadow.
  var SousTitreCentreY = TitreY + TitreHauteur + Ombre + EcartSousTitre / 2;
  var Retrait = RuleStrokeFactor * CorpsSousTitre;
  var LongueurFilet = RuleRatio * HauteurFenetre;
  // When a wall length is given, the rule is limited to half the width left beside the wall, minus
  // an inset of 1.25 times the subtitle size.
  if (LongueurDuMur > 0)
    LongueurFilet = Math.Min(LongueurFilet, (TitreLargeur - LongueurDuMur)
        / 2 - Retrait);
  // The 18-pixel floor is applied last, so a narrow title can get a rule longer than the space
  // beside the wall.
  LongueurFilet = Math.Max(MinRuleLength, LongueurFilet);
  // BlocBas is the subtitle centre plus half the gap. In the shrunk case, it equals Plafond
  // exactly.
  return new TitleLayout(TitreX, TitreY, TitreLargeur, TitreHauteur,
      SousTitreCentreY, CorpsSousTitre, LongueurFilet,
      TitreY + TitreHauteur + Ombre + EcartSousTitre);
}

    /// <summary>
    /// This produces text in the form "TitleLayout { Name = value, ... }", including the derived
    /// properties.
    /// </summary>
    public override string ToString() {
  var SB = new StringBuilder();
  SB.Append(nameof(TitleLayout)).Append(" { ");
  if (PrintMembers(SB))
    SB.Append(' ');
  SB.Append('}');
  return SB.ToString();
}
private bool PrintMembers(StringBuilder SB) {
  SB.Append(nameof(TitreX)).Append(" = ").Append(TitreX)
    .Append(", ").Append(nameof(TitreY)).Append(" = ").Append(TitreY)
    .Append(", ").Append(nameof(TitreLargeur)).Append(" = ").Append(TitreLargeur)
    .Append(", ").Append(nameof(TitreHauteur)).Append(" = ").Append(TitreHauteur)
    .Append(", ").Append(nameof(SousTitreCentreY)).Append(" = ").Append(SousTitreCentreY)
    .Append(", ").Append(nameof(CorpsSousTitre)).Append(" = ").Append(CorpsSousTitre)
    .Append(", ").Append(nameof(LongueurFilet)).Append(" = ").Append(LongueurFilet)
    .Append(", ").Append(nameof(BlocBas)).Append(" = ").Append(BlocBas)
    .Append(", ").Append(nameof(Bottom)).Append(" = ").Append(Bottom)
    .Append(", ").Append(nameof(CorpsPastille)).Append(" = ").Append(CorpsPastille)
    .Append(", ").Append(nameof(BasDeLaPastille)).Append(" = ").Append(BasDeLaPastille);
  return true;
}
public static bool operator !=(TitleLayout Gauche, TitleLayout Droite) => !(Gauche == Droite);
public static bool operator ==(TitleLayout Gauche, TitleLayout Droite) => Gauche.Equals(Droite);
/// <summary>
/// The hash mixes only the eight stored fields, so it agrees with Equals. The derived properties
/// follow from those fields anyway.
/// </summary>
public override int GetHashCode() => ((((((EqualityComparer<double>.Default.GetHashCode(TitreX) * -1521134295
    + EqualityComparer<double>.Default.GetHashCode(TitreY))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(TitreLargeur))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(TitreHauteur))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(SousTitreCentreY))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(CorpsSousTitre))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(LongueurFilet))
    * -1521134295 + EqualityComparer<double>.Default.GetHashCode(BlocBas);
public override bool Equals(object? Objet) => Objet is TitleLayout Autre && Equals(Autre);
/// <summary>
/// EqualityComparer&lt;double&gt; treats NaN as equal to NaN, so layouts with NaN in the same field
/// still compare equal, unlike the raw == on doubles.
/// </summary>
public bool Equals(TitleLayout Autre) => EqualityComparer<double>.Default.Equals(TitreX, Autre.TitreX)
    && EqualityComparer<double>.Default.Equals(TitreY, Autre.TitreY)
    && EqualityComparer<double>.Default.Equals(TitreLargeur, Autre.TitreLargeur)
    && EqualityComparer<double>.Default.Equals(TitreHauteur, Autre.TitreHauteur)
    && EqualityComparer<double>.Default.Equals(SousTitreCentreY, Autre.SousTitreCentreY)
    && EqualityComparer<double>.Default.Equals(CorpsSousTitre, Autre.CorpsSousTitre)
    && EqualityComparer<double>.Default.Equals(LongueurFilet, Autre.LongueurFilet)
    && EqualityComparer<double>.Default.Equals(BlocBas, Autre.BlocBas);

/// <summary>
/// Désagrège l'instance dans ses composants.
/// </summary>
public void Deconstruct(out double TitreX, out double TitreY,
    out double TitreLargeur, out double TitreHauteur,
    out double SousTitreCentreY, out double CorpsSousTitre,
    out double LongueurFilet, out double BlocBas) {
  TitreX = this.TitreX;
  TitreY = this.TitreY;
  TitreLargeur = this.TitreLargeur;
  TitreHauteur = this.TitreHauteur;
  SousTitreCentreY = this.SousTitreCentreY;
  CorpsSousTitre = this.CorpsSousTitre;
  LongueurFilet = this.LongueurFilet;
  BlocBas = this.BlocBas;
}
}
}
