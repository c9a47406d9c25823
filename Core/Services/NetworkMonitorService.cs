using System.Net.NetworkInformation;

namespace ELTATOR.Core.Services;

public class NetworkMonitorService
{
    /// <summary>wifi, ethernet, cellular or unknown, from the interface carrying the default route.</summary>
    public static string DetectNetworkType() => NetworkConfigurator.FindUplink()?.NetworkInterfaceType switch
    {
        NetworkInterfaceType.Wireless80211 => "wifi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => "ethernet",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
        _ => "unknown"
    };
}
