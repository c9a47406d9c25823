using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

public class HealthProbeService
{
    /// <summary>Waits up to 10 s for the engine's local port to accept a connection; false once the engine has exited.</summary>
    public async Task<bool> WaitForPortAsync(int port, EngineProcess engine, CancellationToken ct)
    {
        for (var i = 0; i < 40 && engine.IsRunning; i++)
        {
            if (await PhysicalTcpProbe.MeasureAsync("127.0.0.1", port) >= 0) return true;
            await Task.Delay(250, ct);
        }
        return false;
    }
}
