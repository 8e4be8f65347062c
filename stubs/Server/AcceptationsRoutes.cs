// Stand-in server (stubs/): the acceptance route of 003 ContratDesAcceptations. GET shows, per account, the
// texts still to accept (in the reading language) and those already accepted; POST judges the request with
// the shared ContratDesAcceptations.Juger and keeps what it accepts, in memory.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Melvato.Shared.Juridique;
using Melvato.Shared.Juridique.Acceptations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RennoNo.StandIn;

public sealed class AcceptationsRoutes : IRoutes
{
    /// <summary>Per account (sub): what it accepted, by document.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, AcceptationEnregistree>> acceptees = new();

    public void Map(WebApplication app)
    {
        app.MapGet(ContratDesAcceptations.Route, (HttpContext http) =>
        {
            var compte = Compte(http);
            string? langue = http.Request.Query[ContratDesAcceptations.ParametreLangue];
            var aAccepter = new List<TexteAAccepter>();
            var prises = new List<AcceptationEnregistree>();
            foreach (string document in ContratDesAcceptations.DocumentsPourJouer)
            {
                compte.TryGetValue(document, out AcceptationEnregistree? prise);
                if (prise is not null && prise.Version == RegistreDesTextes.EnVigueur(document).Version)
                {
                    prises.Add(prise);
                    continue;
                }
                TextePublie texte = ContratDesAcceptations.TexteAMontrer(document, langue);
                aAccepter.Add(new TexteAAccepter(texte.Id, texte.Version, texte.EnVigueurLe, texte.Langue,
                    texte.Contenu, texte.Empreinte, prise?.Version));
            }
            return Results.Ok(new EtatDesAcceptations(aAccepter, prises));
        }).RequireAuthorization();

        app.MapPost(ContratDesAcceptations.Route, async (HttpContext http) =>
        {
            DemandeDAcceptation? demande;
            try
            {
                demande = await JsonSerializer.DeserializeAsync<DemandeDAcceptation>(http.Request.Body);
            }
            catch (JsonException)
            {
                demande = null;
            }
            if (demande is null)
            {
                return Results.BadRequest(new { code = ContratDesAcceptations.CodeDocumentRefuse });
            }
            if (ContratDesAcceptations.Juger(demande) is { } code)
            {
                return Results.UnprocessableEntity(new { code });
            }
            var prise = new AcceptationEnregistree(demande.Document!, demande.Version!, demande.Langue!, DateTimeOffset.UtcNow);
            Compte(http)[prise.Document] = prise;
            return Results.Ok(prise);
        }).RequireAuthorization();
    }

    private ConcurrentDictionary<string, AcceptationEnregistree> Compte(HttpContext http) =>
        acceptees.GetOrAdd(http.User.FindFirstValue("sub") ?? string.Empty, _ => new());
}
