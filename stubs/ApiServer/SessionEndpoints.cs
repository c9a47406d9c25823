using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

/// <summary>Stand-in server: session heartbeats (kept per hwid, in memory) and the whitelist (from Data/whitelist.json).</summary>
public static class SessionEndpoints
{
    public record HeartbeatRequest(string Hwid, string Mode, string NetworkType);

    public record Heartbeats(int Count, string Mode, string NetworkType, DateTime LastAt);

    public static void MapSessionEndpoints(this WebApplication app, Store store)
    {
        var beats = new Dictionary<string, Heartbeats>();
        var whitelist = store.ReadData<WhitelistResponse>("whitelist.json");

        app.MapPost("/api/heartbeat", (HeartbeatRequest body) =>
        {
            lock (store.Gate)
            {
                var device = store.DeviceOf(body.Hwid);
                if (device == null) return Results.NotFound(new { error = "device_not_found" });
                device.LastSeen = DateTime.UtcNow;
                var count = (beats.GetValueOrDefault(body.Hwid)?.Count ?? 0) + 1;
                beats[body.Hwid] = new Heartbeats(count, body.Mode, body.NetworkType, device.LastSeen.Value);
                return Results.Ok(new { count });
            }
        });

        // By hand: what the server has recorded for a device's session.
        app.MapGet("/stub/heartbeats/{hwid}", (string hwid) =>
        {
            lock (store.Gate)
                return beats.TryGetValue(hwid, out var b) ? Results.Ok(b) : Results.NotFound(new { error = "no_heartbeats" });
        });

        app.MapGet("/api/whitelist", () => Results.Ok(whitelist));
    }
}
