/*
 * Tests the single-instance pipe channel, path-scoped process killing, and the elevated-launch
 * fallback on systems without Task Scheduler. Each channel test takes a fresh pipe name, so no two
 * tests meet on the same pipe. The first test starts a listener, probes it with the presence
 * check, sends two messages and then cancels, so the listen task must end in cancellation. The
 * process test runs only on Linux, and the launch-task test returns early on Windows.
 */
using System.Diagnostics;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class StartupHelperTests
{
    /// <summary>
    /// A GUID in "N" form keeps the name unique to each test and free of hyphens.
    /// </summary>
    private static string NewPipeName() => "eltator-test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Second_launch_reaches_the_listening_primary_and_is_acknowledged()
    {
        var name = NewPipeName();
        var received = new List<string>();
        using var cts = new CancellationTokenSource();
        // The listen task is kept rather than awaited, so the test can see how it ends after
        // cancellation; the lock guards the list because the callback may run on another thread.
        var listening = new SingleInstanceChannel(name).ListenAsync(m => { lock (received) received.Add(m); }, cts.Token);

        Assert.True(SingleInstanceChannel.HasPrimaryInstance(name));
        var sender = new SingleInstanceChannel(name);
        Assert.True(await sender.TrySendAsync("SHOW", 2000));
        Assert.True(await sender.TrySendAsync("eltator://connect/abc", 2000));

        // Delivery to the callback may lag behind the send, so the test waits up to 2 s for both
        // messages before cancelling.
        SpinWait.SpinUntil(() => { lock (received) return received.Count == 2; }, 2000);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listening);
        // The presence check delivers nothing, so it cannot raise the window or a link.
        lock (received) Assert.Equal(["SHOW", "eltator://connect/abc"], received);
    }

    [Fact]
    public async Task Without_a_primary_the_check_is_false_and_a_send_gives_up_within_its_timeout()
    {
        var name = NewPipeName();
        Assert.False(SingleInstanceChannel.HasPrimaryInstance(name));
        var timer = Stopwatch.StartNew();
        Assert.False(await new SingleInstanceChannel(name).TrySendAsync("SHOW", 300));
        // A floor of 250 ms against a 300 ms timeout shows the sender kept trying until near its
        // limit instead of failing at once.
        Assert.InRange(timer.ElapsedMilliseconds, 250, 2000);
    }

    [Fact]
    public void KillOwnedByPath_kills_the_copy_in_the_app_folder_and_spares_the_same_name_elsewhere()
    {
        if (!OperatingSystem.IsLinux()) return;
        var appDir = Path.Combine(Path.GetTempPath(), "eltator-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(appDir);
        var ownCopy = Path.Combine(appDir, "sleep");
        // The copy has the same process name as the system sleep, but its path lies inside appDir.
        File.Copy("/usr/bin/sleep", ownCopy);
        using var own = Process.Start(ownCopy, "30");
        using var other = Process.Start("/usr/bin/sleep", "30");
        try
        {
            // The process name is read from /proc once the new program is running.
            SpinWait.SpinUntil(() => Process.GetProcessesByName("sleep").Any(p => p.Id == own.Id), 2000);
            ProcessHelper.KillOwnedByPath("sleep", appDir);
            // The check runs right after the call, so the owned copy must already be gone when
            // KillOwnedByPath returns.
            Assert.True(own.HasExited);
            Assert.False(other.HasExited);
        }
        finally
        {
            // Cleanup runs even when an assertion fails; own may already have exited, hence the
            // guard.
            other.Kill();
            if (!own.HasExited) own.Kill();
        }
    }

    [Fact]
    public void Without_Task_Scheduler_the_task_flags_exit_1_and_launch_falls_back_to_UAC()
    {
        if (OperatingSystem.IsWindows()) return;
        // --register-launch-task / --unregister-launch-tasks exit with taskOk ? 0 : 1.
        Assert.False(ElevatedLaunchService.EnsureRegistered());
        Assert.False(ElevatedLaunchService.Unregister());
        // False sends App.OnStartup on to AdminHelper.RestartAsAdmin.
        Assert.False(ElevatedLaunchService.TryRequestLaunch());
        // This call must not throw on a system without a registry.
        new AutoStartService().MigrateFromRegistry();
        Assert.Equal(Environment.UserName == "root", AdminHelper.IsRunningAsAdmin());
    }
}
