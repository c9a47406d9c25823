using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>Bunker mode: xray dialing the configuration's Bunker relay, run apart from <see cref="XrayCoreManager"/>.</summary>
public class BunkerService : EngineProcess
{
    private readonly XrayConfigGenerator _generator;

    public BunkerService(SettingsService settingsService, XrayConfigGenerator generator) : base("xray", settingsService)
    {
        _generator = generator;
    }

    public void Start(ServerEntry bunker, string uuid, int socksPort, string? uplink)
        => Run("run -c {config}", _generator.Generate(bunker, uuid, socksPort, uplink));
}
