using Localization;

namespace RennoNo.Services;

/// <summary>
/// La présentation de la faction d'un compte : la faction et son nom dans la langue courante.
/// </summary>
public static class EmblemeDeLaFaction
{
    /// <summary>Rien pour une faction inconnue.</summary>
    public static (FactionDuCompte Faction, string Nom)? Presentation(FactionDuCompte faction)
        => faction == FactionDuCompte.Inconnue ? null : (faction, Localizer.Translate(faction.ToString()));
}
