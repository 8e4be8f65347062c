// Stand-in server (stubs/): alpha-key activation, POST /auth/alpha-key {cle} for a signed-in account.
// The keys are the ones the stand-in is given (RENNONO_STUB_ALPHA_KEYS at start, comma-separated, or tests
// through the ClesAlpha service); each is judged from them ({resultat}): Acceptee for an unused key (the
// account then holds it), DejaDetenue when the account already holds one, DejaUtilisee for a key another
// account used, Inconnue otherwise; once an account has missed EssaisAuPlus times, it is told TropDEssais.
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

/// <summary>The alpha keys the stand-in holds, which account used each, and each account's misses.</summary>
public sealed class ClesAlpha
{
    public const int EssaisAuPlus = 5;

    private readonly HashSet<string> cles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> detenteurs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> essais = new(StringComparer.Ordinal);

    public void Donner(IEnumerable<string> nouvelles) { lock (cles) cles.UnionWith(nouvelles); }

    public string Juger(string compte, string cle)
    {
        lock (cles)
        {
            if (essais.GetValueOrDefault(compte) >= EssaisAuPlus) return "TropDEssais";
            if (detenteurs.ContainsValue(compte)) return "DejaDetenue";
            if (detenteurs.ContainsKey(cle)) return "DejaUtilisee";
            if (cles.Contains(cle)) { detenteurs[cle] = compte; return "Acceptee"; }
            essais[compte] = essais.GetValueOrDefault(compte) + 1;
            return "Inconnue";
        }
    }
}

public sealed class CleAlphaRoutes : IRoutes
{
    public record CleSaisie(string? Cle);

    public void AddServices(IServiceCollection services) => services.AddSingleton<ClesAlpha>();

    public void Map(WebApplication app)
    {
        app.MapPost("/auth/alpha-key", (ClaimsPrincipal user, CleSaisie d, ClesAlpha cles) =>
        {
            string? compte = user.FindFirst("sub")?.Value;
            if (compte is null) return Results.Unauthorized();
            return Results.Ok(new { resultat = cles.Juger(compte, d.Cle ?? "") });
        }).RequireAuthorization();
    }
}
