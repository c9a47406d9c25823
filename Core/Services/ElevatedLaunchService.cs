using System.Diagnostics;
using System.Security;
using System.Text;
using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

/// <summary>
/// Task Scheduler tasks (through schtasks.exe) that start this exe with highest privileges, so an
/// elevated start needs no UAC prompt. Every call returns false where there is no Task Scheduler.
/// </summary>
public static class ElevatedLaunchService
{
    private const string LaunchTask = "ELTATOR Launch";
    internal const string LogonTask = "ELTATOR Autostart";

    /// <summary>Creates or updates the on-demand launch task for the current exe; needs elevation.</summary>
    public static bool EnsureRegistered() => Register(LaunchTask, atLogon: false, "");

    /// <summary>Removes the launch task and the logon task; true when neither is left.</summary>
    public static bool Unregister() => Delete(LaunchTask) & Delete(LogonTask);

    /// <summary>Runs the launch task; true when it started (the new instance then answers on the single-instance channel).</summary>
    public static bool TryRequestLaunch() => OperatingSystem.IsWindows() && Schtasks("/Run", "/TN", LaunchTask) == 0;

    /// <summary>Creates or replaces a task that runs this exe elevated with <paramref name="args"/>, on demand or also at the user's logon.</summary>
    internal static bool Register(string task, bool atLogon, string args)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var user = SecurityElement.Escape($"{Environment.UserDomainName}\\{Environment.UserName}");
        // No run-time limit, no stop on battery, normal priority: the app runs for days on laptops.
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>{(atLogon ? $"<LogonTrigger><UserId>{user}</UserId></LogonTrigger>" : "")}</Triggers>
              <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>4</Priority>
              </Settings>
              <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(Environment.ProcessPath)}</Command><Arguments>{args}</Arguments></Exec></Actions>
            </Task>
            """;
        var file = Path.Combine(Path.GetTempPath(), $"eltator-task-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(file, xml, Encoding.Unicode);
            var ok = Schtasks("/Create", "/TN", task, "/XML", file, "/F") == 0;
            FileLogger.Log($"TASK_REGISTER name={task} ok={ok}");
            return ok;
        }
        finally { File.Delete(file); }
    }

    private static bool Delete(string task)
        => OperatingSystem.IsWindows() && (Schtasks("/Delete", "/TN", task, "/F") == 0 || Schtasks("/Query", "/TN", task) != 0);

    private static int Schtasks(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            return process.WaitForExit(15000) ? process.ExitCode : -1;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            FileLogger.Warning($"schtasks not started: {ex.Message}");
            return -1;
        }
    }
}
