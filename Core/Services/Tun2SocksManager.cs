using System.Net.NetworkInformation;

namespace ELTATOR.Core.Services;

/// <summary>Runs tun2socks: the adapter named ELTATOR, its traffic sent to the engine's SOCKS port.</summary>
public class Tun2SocksManager : EngineProcess
{
    public const string AdapterName = "ELTATOR";

    public Tun2SocksManager(SettingsService settingsService) : base("tun2socks", settingsService) { }

    /// <summary>Starts tun2socks and waits up to 10 s for the adapter to appear.</summary>
    public async Task StartAsync(int socksPort, CancellationToken ct)
    {
        Run($"-device tun://{AdapterName} -proxy socks5://127.0.0.1:{socksPort}");
        for (var i = 0; i < 50; i++)
        {
            if (!IsRunning) break;
            if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == AdapterName)) return;
            await Task.Delay(200, ct);
        }
        Stop();
        throw new InvalidOperationException($"Адаптер {AdapterName} не появился");
    }
}
