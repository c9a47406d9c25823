using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

/// <summary>
/// Windows only: routes the system through the ELTATOR adapter while connected (the server itself
/// keeps the old gateway) and blocks global IPv6, which the IPv4 tunnel does not carry.
/// </summary>
public class NetworkConfigurator
{
    private const string FirewallRule = "ELTATOR IPv6 block";
    private const string AdapterAddress = "198.18.0.1";
    private readonly List<string> _hostRoutes = new();

    /// <summary>The interface that carries the default route, leaving the ELTATOR adapter out.</summary>
    public static NetworkInterface? FindUplink()
        => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up && n.Name != Tun2SocksManager.AdapterName
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && Gateway(n) != null);

    private static IPAddress? Gateway(NetworkInterface n)
        => n.GetIPProperties().GatewayAddresses.Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

    public async Task ApplyAsync(string serverHost)
    {
        if (!OperatingSystem.IsWindows()) return;
        var uplink = FindUplink() ?? throw new InvalidOperationException("Нет подключения к сети");
        var gateway = Gateway(uplink)!;
        foreach (var ip in await Dns.GetHostAddressesAsync(serverHost))
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
            Exec("route", $"add {ip} mask 255.255.255.255 {gateway} metric 5");
            lock (_hostRoutes) _hostRoutes.Add(ip.ToString());
        }
        var adapter = $"\"{Tun2SocksManager.AdapterName}\"";
        Exec("netsh", $"interface ipv4 set address name={adapter} source=static addr={AdapterAddress} mask=255.254.0.0");
        Exec("netsh", $"interface ipv4 add route 0.0.0.0/1 {adapter} {AdapterAddress} metric=1 store=active");
        Exec("netsh", $"interface ipv4 add route 128.0.0.0/1 {adapter} {AdapterAddress} metric=1 store=active");
        Exec("netsh", $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=out action=block remoteip=2000::/3");
    }

    /// <summary>Removes the server routes and the firewall rule; the adapter's own routes go with tun2socks.</summary>
    public void CleanupSync()
    {
        if (!OperatingSystem.IsWindows()) return;
        string[] routes;
        lock (_hostRoutes)
        {
            routes = _hostRoutes.ToArray();
            _hostRoutes.Clear();
        }
        foreach (var ip in routes) Exec("route", $"delete {ip}");
        CleanupOrphanedFirewall();
    }

    public static void CleanupOrphanedFirewall()
    {
        if (OperatingSystem.IsWindows())
            Exec("netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\"");
    }

    private static void Exec(string file, string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true })!;
            if (!process.WaitForExit(10000) || process.ExitCode != 0)
                FileLogger.Warning($"{file} {args}: failed");
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"{file} {args}: {ex.Message}");
        }
    }
}
