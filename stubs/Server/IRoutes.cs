// Stand-in server (stubs/): one group of routes. Each route file of the stand-in holds one class that
// implements this interface; StandInServer finds every such class, makes one instance per server
// (its in-memory state lives in that instance) and calls AddServices, then Map.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

public interface IRoutes
{
    /// <summary>Registers services the routes share (optional).</summary>
    void AddServices(IServiceCollection services) { }

    /// <summary>Maps the routes on the server.</summary>
    void Map(WebApplication app);
}
