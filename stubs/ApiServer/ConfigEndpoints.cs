using System.Text.Json;
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

public static class ConfigEndpoints
{
    public static void MapConfigEndpoints(this WebApplication app, Store store)
    {
        var config = JsonSerializer.Deserialize<ServerConfig>(
            File.ReadAllText(Path.Combine(store.DataDirectory, "servers.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        app.MapGet("/api/config", () => Results.Ok(config));
    }
}
