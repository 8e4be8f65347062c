using System.Text.Json;
using Melvato.Shared.Nouvelles;

namespace Localization;

/// <summary>Marqueurs symboliques de la tuile Nouvelles, portés par le catalogue partagé.</summary>
public static class PictogramLookup
{
    /// <summary>Relie une URL d’image telle qu’annoncée par la page à ses marqueurs reconnus.</summary>
    public static IReadOnlyList<string> FindPictograms(string? urlImage) => Melvato.Shared.Nouvelles.Pictogrammes.Trouver(urlImage);

    /// <summary>Vérifie si la référence d’un jeton convoque des pictogrammes.</summary>
    public static bool HasPictogram(string? jeton) => Melvato.Shared.Nouvelles.Pictogrammes.Porte(jeton);
}
