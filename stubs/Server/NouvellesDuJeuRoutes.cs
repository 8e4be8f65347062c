// Stand-in server (stubs/): the game's news on the CDN, built from what is published through the
// NouvellesPubliees service (nothing until a run or a test publishes): GET /nouvelles-du-jeu.json (002
// FichierDesNouvelles.Chemin), the news file {schemaVersion:1, nouvelles:[…]}, and GET /flux-des-nouvelles.json
// (Launcher.AdressesPubliques.FluxNouvellesJeu), the launcher's feed: the same items as a JSON list.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

/// <summary>
/// The published news, in order, each item as the news file writes it ({date, fr:{titre, phrase}, en:{…}});
/// any JSON is served as given, a malformed item too.
/// </summary>
public sealed class NouvellesPubliees
{
    public IReadOnlyList<JsonNode?> Nouvelles { get; set; } = [];
}

public sealed class NouvellesDuJeuRoutes : IRoutes
{
    public void AddServices(IServiceCollection services) => services.AddSingleton<NouvellesPubliees>();

    public void Map(WebApplication app)
    {
        app.MapGet("/nouvelles-du-jeu.json", (NouvellesPubliees p) => Results.Json(new { schemaVersion = 1, nouvelles = p.Nouvelles }));
        app.MapGet("/flux-des-nouvelles.json", (NouvellesPubliees p) => Results.Json(p.Nouvelles));
    }
}
