using System;
using Avalonia;

namespace Localization;

/// <summary>
/// La taille et la place d'une fenêtre sur la zone utile d'un écran : la taille en pixels
/// indépendants, la position en pixels de l'écran, la fenêtre centrée et tenue dans la zone.
/// </summary>
public sealed record WindowPlacement(double Largeur, double Hauteur, PixelPoint Position)
{
    /// <summary>Le format de la fenêtre à l'ouverture, celui du cockpit (960 × 620).</summary>
    public const double Format = 960d / 620d;

    /// <summary>La part de la zone utile que prend la fenêtre à sa première ouverture.</summary>
    public const double PartDeLEcran = 0.7;

    /// <summary>La taille d'ouverture : la plus grande au format qui tienne dans la part de l'écran.</summary>
    /// <returns><c>null</c> si la zone ou l'échelle n'ont rien d'utilisable.</returns>
    public static WindowPlacement? Compute(PixelRect zone, double echelle, double largeurMin, double hauteurMin)
    {
        if (!EstUtilisable(zone, echelle))
            return null;

        double largeur = zone.Width / echelle * PartDeLEcran;
        double hauteur = zone.Height / echelle * PartDeLEcran;
        if (largeur / hauteur > Format)
            largeur = hauteur * Format;
        else
            hauteur = largeur / Format;

        return Centrer(zone, echelle, new Dimensions(largeur, hauteur), largeurMin, hauteurMin);
    }

    /// <summary>La taille gardée, bornée au minimum de la fenêtre et à la zone utile.</summary>
    /// <returns><c>null</c> si la taille gardée ou la zone n'ont rien d'utilisable.</returns>
    public static WindowPlacement? Compute(PixelRect zone, double echelle, Dimensions gardee, double largeurMin, double hauteurMin)
    {
        if (!gardee.Valide || !EstUtilisable(zone, echelle))
            return null;

        return Centrer(zone, echelle, gardee, largeurMin, hauteurMin);
    }

    private static bool EstUtilisable(PixelRect zone, double echelle)
        => zone.Width > 0 && zone.Height > 0 && echelle > 0 && double.IsFinite(echelle);

    private static WindowPlacement Centrer(PixelRect zone, double echelle, Dimensions taille, double largeurMin, double hauteurMin)
    {
        double largeurZone = zone.Width / echelle;
        double hauteurZone = zone.Height / echelle;
        double largeur = Math.Min(Math.Max(taille.Largeur, Borne(largeurMin)), largeurZone);
        double hauteur = Math.Min(Math.Max(taille.Hauteur, Borne(hauteurMin)), hauteurZone);

        int x = zone.X + (int)Math.Round((zone.Width - largeur * echelle) / 2);
        int y = zone.Y + (int)Math.Round((zone.Height - hauteur * echelle) / 2);
        return new WindowPlacement(largeur, hauteur, new PixelPoint(x, y));
    }

    private static double Borne(double minimum) => double.IsFinite(minimum) && minimum > 0 ? minimum : 0;
}
