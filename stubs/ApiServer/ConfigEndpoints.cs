// Stand-in for the ELTATOR server's server configuration, read from Data/servers.json.
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

public static class ConfigEndpoints
{
    public static void MapConfigEndpoints(this WebApplication app, Store store)
    {
        var config = store.ReadData<ServerConfig>("servers.json");

        app.MapGet("/api/config", () => Results.Ok(config));
    }
}
