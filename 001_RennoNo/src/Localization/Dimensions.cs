namespace Localization;

/// <summary>Une taille de fenêtre, en pixels indépendants du périphérique.</summary>
public readonly record struct Dimensions(double Largeur, double Hauteur)
{
    /// <summary>Vrai pour une taille finie et strictement positive.</summary>
    public bool Valide => double.IsFinite(Largeur) && double.IsFinite(Hauteur) && Largeur > 0 && Hauteur > 0;
}
