// Stand-in server (stubs/): the crash-report route POST /v1/launcher/audit. A JSON object is kept in
// memory and accepted (202); anything else is refused as invalid (400), as the launcher expects.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

public sealed class AuditRoutes : IRoutes
{
    /// <summary>The reports received, as sent.</summary>
    public ConcurrentQueue<string> Rapports { get; } = new();

    /// <summary>Tests reach this instance (and what it received) through the server's services.</summary>
    public void AddServices(IServiceCollection services) => services.AddSingleton(this);

    public void Map(WebApplication app)
    {
        app.MapPost("/v1/launcher/audit", async (HttpContext http) =>
        {
            string corps = await new StreamReader(http.Request.Body).ReadToEndAsync();
            try
            {
                using JsonDocument document = JsonDocument.Parse(corps);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return Results.BadRequest();
                }
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            Rapports.Enqueue(corps);
            return Results.Accepted();
        });
    }
}
