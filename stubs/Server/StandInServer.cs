// Stand-in for the game's sign-in/API server and CDN, which can't be had: a small ASP.NET Core app bound
// to 127.0.0.1 only. Routes come from the IRoutes classes beside this file. Bearer JWTs (HS256, key made
// per server) carry the claims sub, email and role; JetonsDAcces issues them.
//   Run:   dotnet run --project stubs/Server -- 5080      (port from the first argument, else RENNONO_STUB_PORT, else 5080;
//          RENNONO_STUB_ALPHA_KEYS: comma-separated alpha keys the server holds, see CleAlphaRoutes)
//   Tests: await StandInServer.StartAsync(0) (free port), or StandInServer.Shared() (one per process,
//          which also sets RENNONO_BASE_ADDRESS so the launcher's HTTP clients point at it).
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace RennoNo.StandIn;

public static class StandInServer
{
    /// <summary>Name of the launcher's base-address setting (read by Launcher.ContentReader).</summary>
    public const string BaseAddressVariable = "RENNONO_BASE_ADDRESS";

    private static readonly Lazy<Task<WebApplication>> partage = new(async () =>
    {
        WebApplication app = await StartAsync(0).ConfigureAwait(false);
        Environment.SetEnvironmentVariable(BaseAddressVariable, AddressOf(app));
        return app;
    });

    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0])
            : int.TryParse(Environment.GetEnvironmentVariable("RENNONO_STUB_PORT"), out int p) ? p : 5080;
        WebApplication app = await StartAsync(port);
        app.Services.GetRequiredService<ClesAlpha>().Donner((Environment.GetEnvironmentVariable("RENNONO_STUB_ALPHA_KEYS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        Console.WriteLine($"Stand-in server on {AddressOf(app)} (set {BaseAddressVariable}={AddressOf(app)})");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The one stand-in of this process, started on a free port; sets RENNONO_BASE_ADDRESS.</summary>
    public static Task<WebApplication> Shared() => partage.Value;

    /// <summary>Starts a stand-in on 127.0.0.1:<paramref name="port"/> (0: a free port).</summary>
    public static async Task<WebApplication> StartAsync(int port = 0)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var jetons = new JetonsDAcces(RandomNumberGenerator.GetBytes(32));
        builder.Services.AddSingleton(jetons);
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
        {
            o.MapInboundClaims = false;
            o.TokenValidationParameters = jetons.Validation;
        });
        builder.Services.AddAuthorization();

        List<IRoutes> groupes = typeof(StandInServer).Assembly.GetTypes()
            .Where(t => typeof(IRoutes).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .Select(t => (IRoutes)Activator.CreateInstance(t)!)
            .ToList();
        foreach (IRoutes g in groupes) g.AddServices(builder.Services);

        WebApplication app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        foreach (IRoutes g in groupes) g.Map(app);
        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    /// <summary>Base address the server listens on, ending with '/'.</summary>
    public static string AddressOf(WebApplication app)
    {
        string adresse = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return adresse.TrimEnd('/') + "/";
    }
}
