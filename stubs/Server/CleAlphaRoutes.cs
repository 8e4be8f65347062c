// Stand-in server (stubs/): alpha-key activation, POST /auth/alpha-key {cle} for a signed-in account.
// Keys are issued only by the real server, so this stand-in holds none: every key it is given is
// judged unknown ({resultat:"Inconnue"}), and an account that keeps trying is told TropDEssais.
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RennoNo.StandIn;

public sealed class CleAlphaRoutes : IRoutes
{
    public const int EssaisAuPlus = 5;

    public record CleSaisie(string? Cle);

    private readonly Dictionary<string, int> essais = new(StringComparer.Ordinal);

    public void Map(WebApplication app)
    {
        app.MapPost("/auth/alpha-key", (ClaimsPrincipal user, CleSaisie d) =>
        {
            string? compte = user.FindFirst("sub")?.Value;
            if (compte is null) return Results.Unauthorized();
            int faits;
            lock (essais) faits = essais[compte] = essais.GetValueOrDefault(compte) + 1;
            return Results.Ok(new { resultat = faits > EssaisAuPlus ? "TropDEssais" : "Inconnue" });
        }).RequireAuthorization();
    }
}
