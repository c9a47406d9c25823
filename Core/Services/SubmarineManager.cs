using System.Text.Json;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>Runs the submarine client on port 443 of the server's domain, over HTTP/3 when asked.</summary>
public class SubmarineManager : EngineProcess
{
    public SubmarineManager(SettingsService settingsService) : base("submarine", settingsService) { }

    public void Start(SubmarineServer server, string uuid, int socksPort, bool h3)
        => Run("-c {config}", JsonSerializer.Serialize(new
        {
            server = $"{server.Domain}:443",
            key = server.Key,
            uuid,
            h3,
            socks = $"127.0.0.1:{socksPort}"
        }));
}
