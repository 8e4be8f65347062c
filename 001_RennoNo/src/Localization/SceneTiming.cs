using App.Effects;

namespace Localization;

/// <summary>
/// Les repères, en secondes, d'un plongeon de connexion : les cartes partent sur <see cref="Cartes"/>,
/// le décor entre <see cref="DebutDuDecor"/> et <see cref="FinDuDecor"/> ; la page reste au noir
/// jusqu'à <see cref="FinDuNoir"/> et ressort en <see cref="DureeDeLaSortie"/>.
/// </summary>
public sealed record SceneTiming(double Cartes, double DebutDuDecor, double FinDuDecor, double FinDuNoir, double DureeDeLaSortie)
{
    /// <summary>
    /// Les repères de la page vivante du fond ; <c>null</c> tant qu'aucune page ne les a donnés.
    /// </summary>
    public static SceneTiming? DeLaPage { get; set; }

    /// <summary>Les repères par défaut, tirés de la ligne de temps de <see cref="FrameRules"/>.</summary>
    public static SceneTiming ParDefaut { get; } =
        new(FrameRules.ShortEnd, FrameRules.NoirStart, FrameRules.DecorEnd, 1, FrameRules.ReturnEnd);
}
