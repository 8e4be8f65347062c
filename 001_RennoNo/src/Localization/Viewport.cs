using System;

namespace Localization;

/// <summary>
/// L'emprise géométrique du rendu : une origine et des dimensions exprimées dans l'espace interne
/// de la fenêtre elle-même, indépendamment de l'échelle appliquée à son rendu.
/// </summary>
public readonly record struct Viewport(double X, double Y, double Largeur, double Hauteur)
{
    /// <summary>
    /// Part de la hauteur du rendu au-delà de laquelle son débord n'est plus pris sur le haut.
    /// </summary>
    public const double TopMarginRatio = 0.1;

    public bool Vide
    {
        get
        {
            return Largeur <= 0 || Hauteur <= 0;
        }
    }

    /// <summary>
    /// Couvre l'écran avec le format de référence 3053 × 1577.
    /// </summary>
    /// <returns>L'emprise de la mise à l'échelle demandée, prête à être dessinée.</returns>
    public static Viewport Fit(double largeur, double hauteur)
    {
        return FitInto(largeur, hauteur, 3053, 1577);
    }

    /// <summary>
    /// Couvre l'écran sans étirer le rendu : l'échelle retenue est la plus grande des deux, le rendu
    /// est centré en largeur et son débord vertical ne remonte pas de plus de
    /// <see cref="TopMarginRatio" /> de sa hauteur. Une dimension nulle, négative ou infinie donne
    /// une emprise vide.
    /// </summary>
    /// <param name="largeurSource">Largeur de référence du contenu rendu.</param>
    /// <param name="hauteurSource">Hauteur de référence du contenu rendu.</param>
    public static Viewport FitInto(double largeur, double hauteur, double largeurSource, double hauteurSource)
    {
        if (!IsPositiveFinite(largeur) || !IsPositiveFinite(hauteur) || !IsPositiveFinite(largeurSource) || !IsPositiveFinite(hauteurSource))
        {
            return default;
        }

        var echelle = Math.Max(largeur / largeurSource, hauteur / hauteurSource);
        var largeurRendue = largeurSource * echelle;
        var hauteurRendue = hauteurSource * echelle;

        var y = Math.Max((hauteur - hauteurRendue) / 2, -0.1 * hauteurRendue);

        return new Viewport((largeur - largeurRendue) / 2, y, largeurRendue, hauteurRendue);
    }

    internal static bool IsPositiveFinite(double valeur)
    {
        return valeur > 0 && double.IsFinite(valeur);
    }
}
