using System.Diagnostics;
using System.Net.Sockets;

namespace ELTATOR.Core.Helpers;

public static class PhysicalTcpProbe
{
    private const int TimeoutMs = 3000;

    /// <summary>TCP connect time in ms, or -1 on failure or timeout.</summary>
    public static async Task<int> MeasureAsync(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0) return -1;
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeoutMs);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return (int)watch.ElapsedMilliseconds;
        }
        catch
        {
            return -1;
        }
    }
}
