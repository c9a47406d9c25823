using System.Text.Json;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>Runs the hysteria client (Hysteria2) with a local SOCKS listener.</summary>
public class HysteriaManager : EngineProcess
{
    public HysteriaManager(SettingsService settingsService) : base("hysteria", settingsService) { }

    public void Start(ServerEntry server, int socksPort)
    {
        var config = new Dictionary<string, object?>
        {
            ["server"] = $"{XrayConfigGenerator.GetHysteriaDialAddress(server)}:{server.Port}",
            ["auth"] = server.Password,
            ["tls"] = new { sni = server.Sni ?? server.Host },
            ["socks5"] = new { listen = $"127.0.0.1:{socksPort}" }
        };
        if (!string.IsNullOrEmpty(server.Obfs))
            config["obfs"] = new { type = "salamander", salamander = new { password = server.Obfs } };
        Run("client -c {config}", JsonSerializer.Serialize(config));
    }
}
