using System.ComponentModel;
using System.Diagnostics;

namespace ELTATOR.Core.Helpers;

public static class AdminHelper
{
    public static bool IsRunningAsAdmin() => Environment.IsPrivilegedProcess;

    /// <summary>Starts this exe elevated ("runas", the UAC prompt) and exits; returns when the user declined.</summary>
    public static void RestartAsAdmin(string[] args)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try { Process.Start(psi); }
        catch (Win32Exception ex)
        {
            FileLogger.Warning($"Elevated restart not started: {ex.Message}");
            return;
        }
        Environment.Exit(0);
    }
}
