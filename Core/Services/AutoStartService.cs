using ELTATOR.Core.Helpers;
using Microsoft.Win32;

namespace ELTATOR.Core.Services;

public class AutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ELTATOR";

    /// <summary>
    /// Replaces an old HKCU Run entry with a logon task that starts the app elevated with
    /// --minimized; the entry is removed only once the task exists. Nothing to do without a registry.
    /// </summary>
    public void MigrateFromRegistry()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        if (key?.GetValue(RunValue) == null) return;
        if (!ElevatedLaunchService.Register(ElevatedLaunchService.LogonTask, atLogon: true, "--minimized"))
            return;
        key.DeleteValue(RunValue, throwOnMissingValue: false);
        FileLogger.Log("AUTOSTART_MIGRATED registry -> logon task");
    }
}
