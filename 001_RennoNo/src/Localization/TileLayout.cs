using Avalonia;
using RennoNo.Effets;
using SkiaSharp;

namespace Localization;

/// <summary>
/// Le placement de la toile d'une carte et les dimensions de son cadre.
/// </summary>
public readonly record struct TileLayout(double ToileX, double ToileY, double Toile)
{
	/// <summary>Abscisse du coin haut-gauche de la toile.</summary>
	public double ToileX { get; init; } = ToileX;

	/// <summary>Ordonnée du coin haut-gauche de la toile.</summary>
	public double ToileY { get; init; } = ToileY;

	/// <summary>Dimension du carré qui reçoit l'illustration.</summary>
	public double Toile { get; init; } = Toile;

	public const double MaxCanvasWidth = 3053.0;

	public const double MidCanvasWidth = 1577.0;

	public const double MaxFitHeight = 1024.0;

	public const double UnitDivisor = 204.0;

	public const double SmallCanvasWidth = 190.0;

	public const double LargeFrameHeight = 620.0;

	public const double MinGap = 4.0;

	public const double ColumnWidth = 75.0;

	public const double WideCanvasWidth = 913.0;

	public const double BarOffsetRatio = 0.1915;

	public const double OffsetXRatio = 0.5074;

	public const double ThresholdWidth = 710.5;

	public const double BaseSpacing = 5.368421052631579;

	public const double HeightStep = 113.8;

	public const double HeightOffset = 124.5;

	public const double SmallPad = 4.0;

	public const double EdgeMargin = 16.0;

	public const double ScaleFactor = 0.7;

	public const double ScaleOffset = 12.0;

	public const double FrameInsetX = 92.0;

	public const double FrameInsetY = 62.0;

	public const double FrameLargeHeight = 118.0;

	/// <summary>Une unité d'origine rapportée à la toile.</summary>
	public System.Double Unite => Toile / UnitDivisor;

	/// <summary>Le sommet de la bande, 69,384766 % de la base en descendant.</summary>
	public System.Double BarreY => ToileY + 0.69384765625 * Toile;

	/// <summary>Le centre horizontal de la toile.</summary>
	public System.Double CentreX => ToileX + Toile / 2d;

	/// <summary>Le bord gauche de la carte.</summary>
	public System.Double CadreX => ToileX - FrameInsetX * Unite;

	/// <summary>Le bord haut de la carte.</summary>
	public System.Double CadreY => ToileY - FrameInsetY * Unite;

	/// <summary>La largeur totale de la carte.</summary>
	public System.Double CadreLargeur => Toile + 184d * Unite;

	/// <summary>La hauteur totale de la carte.</summary>
	public System.Double CadreHauteur => Toile + (FrameInsetY + FrameLargeHeight) * Unite;

	/// <summary>La dimension de la toile augmentée de 32 unités.</summary>
	public double Passage => Toile + 32;

	/// <summary>Indique si la toile est vide.</summary>
	public bool Vide => Toile <= 0;

	/// <summary>Retourne le retrait correspondant à une largeur.</summary>
	public static double InsetFor(double largeur) => ScaleFactor * largeur + ScaleOffset;

	/// <summary>Le point de fuite de la perspective, à partir des bords de la toile.</summary>
	public static (double, double) ComputeOffset(double largeur, double hauteur)
	{
		Viewport emprise = Viewport.Fit(largeur, hauteur);
		if (emprise.Vide)
		{
			return (HalfOrZero(largeur), HalfOrZero(hauteur));
		}
		return (emprise.X + OffsetXRatio * emprise.Largeur, emprise.Y + BarOffsetRatio * emprise.Hauteur);
	}

	/// <summary>
	/// Ajuste la toile à la surface donnée.
	/// </summary>
	public static TileLayout Fit(double largeur, double hauteur, double echelle)
	{
		Viewport emprise = Viewport.Fit(largeur, hauteur);
		if (emprise.Vide)
		{
			return default;
		}
		double hauteurRendue = emprise.Hauteur;
		double hautRendu = emprise.Y;
		double toileParDefaut = 0.3064516129032258 * hauteurRendue;
		double hautParDefaut = hautRendu + 0.0064516129032258064 * hauteurRendue;
		double toile = toileParDefaut;
		if (echelle > 0.0)
		{
			toile = System.Math.Min(toile, MaxFitHeight / echelle);
		}
		double rapportDeLargeur = 0.9509803921568627;
		double toileSelonLaLargeur = (InsetFor(largeur) - EdgeMargin - largeur / 2.0) / rapportDeLargeur;
		if (toileSelonLaLargeur > 0.0 && toileSelonLaLargeur < toile)
		{
			toile = toileSelonLaLargeur;
		}
		double fuiteY = hautRendu + BarOffsetRatio * hauteurRendue;
		double hautEnPerspective = fuiteY - (fuiteY - hautParDefaut) / toileParDefaut * toile;
		double unite = toile / UnitDivisor;
		double retrait = 0.0732421875 * toile;
		double toileY = System.Math.Max(hautEnPerspective, 4.0 + 5.368421052631579 * unite - retrait);

		return new TileLayout((largeur - toile) / 2.0, toileY, toile);
	}

	/// <summary>
	/// Retourne la moitié d'une valeur positive et finie, sinon zéro.
	/// </summary>
	internal static double HalfOrZero(double valeur)
	{
		if (!(valeur > 0) || !double.IsFinite(valeur))
		{
			return 0;
		}
		return valeur / 2;
	}
}
