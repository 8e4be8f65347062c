// Stand-in server (stubs/): the support routes of 003 ContratDuSupport. GET /support/etat reports how many
// messages it took; POST /support/demandes reads the body (16 KB at most), judges it with the shared
// FormulaireDuSupport and keeps the cleaned request in memory, or answers the refusal code. An address
// that already sent EnvoisParAdresse accepted requests within Fenetre gets 429 trop_de_messages with a
// Retry-After of the seconds until its oldest one leaves the window.
using System.Collections.Concurrent;
using System.Globalization;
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

    /// <summary>Accepted sendings per address within <see cref="Fenetre"/>, at most.</summary>
    public const int EnvoisParAdresse = 3;

    /// <summary>The window an address's sendings are counted in.</summary>
    private static readonly TimeSpan Fenetre = TimeSpan.FromMinutes(10);

    /// <summary>When each address's accepted sendings came, the oldest first.</summary>
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _envois = new(StringComparer.OrdinalIgnoreCase);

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

            DateTimeOffset maintenant = DateTimeOffset.UtcNow;
            List<DateTimeOffset> envois = _envois.GetOrAdd(nettoyee.Adresse, _ => new());
            lock (envois)
            {
                envois.RemoveAll(t => t <= maintenant - Fenetre);
                if (envois.Count >= EnvoisParAdresse)
                {
                    double secondes = Math.Ceiling((envois[0] + Fenetre - maintenant).TotalSeconds);
                    http.Response.Headers.RetryAfter = secondes.ToString(CultureInfo.InvariantCulture);
                    return Refus(ContratDuSupport.CodeTropDeMessages, StatusCodes.Status429TooManyRequests);
                }
                envois.Add(maintenant);
            }

            Recues.TryAdd(nettoyee.IdDeLEnvoi, nettoyee);
            return Results.Ok(new DemandeAuSupportRecue(DateTimeOffset.UtcNow));
        });
    }

    private static IResult Refus(string code, int statut) => Results.Json(new RefusDuSupport(code), statusCode: statut);
}
