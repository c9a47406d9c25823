/*
 * Turns off the current user's Windows proxy when it is on and its server names a loopback
 * address, and logs the server it turned off.
 */
using ELTATOR.Core.Helpers;
using Microsoft.Win32;

namespace ELTATOR.Core.Services;

public class SystemProxyService
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>Turns off a Windows proxy left pointing at a loopback listener.</summary>
    public static void ForceCleanup()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettings, writable: true);
        // This returns when the key is missing, when the value is absent or not read as an int, or
        // when it is already 0.
        if (key?.GetValue("ProxyEnable") is not int enabled || enabled == 0) return;
        var server = key.GetValue("ProxyServer") as string ?? string.Empty;
        if (!server.Contains("127.0.0.1") && !server.Contains("localhost", StringComparison.OrdinalIgnoreCase)) return;
        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        FileLogger.Log($"Stale system proxy {server} turned off");
    }
}
