// Stand-in server (stubs/): the game's news file on the CDN, GET /nouvelles-du-jeu.json (002
// FichierDesNouvelles.Chemin), schema 1, each item in French and English.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RennoNo.StandIn;

public sealed class NouvellesDuJeuRoutes : IRoutes
{
    public sealed record Nouvelle(string Date, string TitreFr, string PhraseFr, string TitreEn, string PhraseEn);

    private readonly IReadOnlyList<Nouvelle> nouvelles =
    [
        new("2026-12-15", "Serveur alpha ouvert", "Les testeurs peuvent rejoindre la partie.",
            "Alpha server open", "Testers can join the game."),
        new("2026-12-08", "Nouvelle version", "Corrections de la carte et du son.",
            "New build", "Map and sound fixes."),
    ];

    public void Map(WebApplication app)
    {
        app.MapGet("/nouvelles-du-jeu.json", () => Results.Json(new
        {
            schemaVersion = 1,
            nouvelles = nouvelles.Select(n => new
            {
                date = n.Date,
                fr = new { titre = n.TitreFr, phrase = n.PhraseFr },
                en = new { titre = n.TitreEn, phrase = n.PhraseEn },
            }),
        }));
    }
}
