namespace Launcher;

/// <summary>Les adresses publiques que le launcher lit sans session.</summary>
public static class AdressesPubliques
{
    /// <summary>Le flux des nouvelles du jeu, à la racine du site.</summary>
    public const string FluxNouvellesJeu = "/flux-des-nouvelles.json";
}
