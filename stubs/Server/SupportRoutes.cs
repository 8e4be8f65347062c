// Stand-in server (stubs/): the support routes of 003 ContratDuSupport. GET /support/etat reports how many
// messages it took; POST /support/demandes reads the body (16 KB at most), judges it with the shared
// FormulaireDuSupport and keeps the cleaned request in memory, or answers the refusal code.
using System.Collections.Concurrent;
using System.Text.Json;
using Melvato.Shared.Juridique.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

public sealed class SupportRoutes : IRoutes
{
    /// <summary>The accepted requests, by their sending id (a repeated id is taken once).</summary>
    public ConcurrentDictionary<Guid, DemandeNettoyee> Recues { get; } = new();

    /// <summary>Tests reach this instance (and what it received) through the server's services.</summary>
    public void AddServices(IServiceCollection services) => services.AddSingleton(this);

    public void Map(WebApplication app)
    {
        app.MapGet(ContratDuSupport.RouteDeLEtat, () => Results.Ok(new { envoyes = Recues.Count }));

        app.MapPost(ContratDuSupport.RouteDeLaDemande, async (HttpContext http) =>
        {
            var tampon = new MemoryStream();
            await http.Request.Body.CopyToAsync(tampon);
            if (tampon.Length > ContratDuSupport.OctetsDuCorpsAuPlus)
            {
                return Refus(ContratDuSupport.CodeDemandeIllisible, StatusCodes.Status413PayloadTooLarge);
            }

            DemandeAuSupport? demande;
            try
            {
                demande = JsonSerializer.Deserialize<DemandeAuSupport>(tampon.ToArray());
            }
            catch (JsonException)
            {
                return Refus(ContratDuSupport.CodeDemandeIllisible, StatusCodes.Status400BadRequest);
            }

            ResultatDuFormulaire verdict = FormulaireDuSupport.Juger(demande);
            if (verdict.Demande is not { } nettoyee)
            {
                return Refus(verdict.Code, StatusCodes.Status422UnprocessableEntity);
            }

            Recues.TryAdd(nettoyee.IdDeLEnvoi, nettoyee);
            return Results.Ok(new DemandeAuSupportRecue(DateTimeOffset.UtcNow));
        });
    }

    private static IResult Refus(string code, int statut) => Results.Json(new RefusDuSupport(code), statusCode: statut);
}
