/*
 * Checks the pieces under the services without any server. Settings must round-trip through their
 * folder, FileLogger must feed its memory, its event and its file, and PhysicalTcpProbe must give
 * a time for an open local port and -1 for a closed one.
 */
using System.Net;
using System.Net.Sockets;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class FoundationTests
{
    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        var first = StubServer.TempSettings();
        Assert.False(string.IsNullOrEmpty(first.Settings.Hwid));
        first.UpdateTraffic(12.5, 50);
        first.UpdateUuidIfChanged("uuid-1");
        // A null uuid leaves the stored one, so uuid-1 must survive the reload. The fresh folder
        // also shows the defaults: auto-select on and index -1.
        first.UpdateUuidIfChanged(null);

        var again = new SettingsService(new HwidGenerator(), first.DataDirectory);
        Assert.Equal(first.Settings.Hwid, again.Settings.Hwid);
        Assert.Equal(12.5, again.Settings.RemainingGb);
        Assert.Equal(50, again.Settings.TotalGb);
        Assert.Equal("uuid-1", again.Settings.Uuid);
        Assert.True(again.Settings.AutoSelectServer);
        Assert.Equal(-1, again.Settings.SelectedServerIndex);
    }

    [Fact]
    public void Logger_keeps_recent_lines_raises_LineLogged_and_writes_the_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "eltator-tests", Guid.NewGuid().ToString("N"));
        FileLogger.Initialize(dir);
        var seen = new List<string>();
        // seen is locked both in the handler and in the assertion so the two never touch the list
        // at once. The marker makes this test's lines unique in the shared static logger.
        void OnLine(string line) { lock (seen) seen.Add(line); }
        FileLogger.LineLogged += OnLine;
        try
        {
            var marker = Guid.NewGuid().ToString("N");
            FileLogger.Warning("w " + marker);
            FileLogger.Error("e " + marker, new InvalidOperationException("boom"));

            Assert.Contains(FileLogger.GetRecentLines(), l => l.Contains("[WARN] w " + marker));
            lock (seen) Assert.Contains(seen, l => l.Contains("[ERROR] e " + marker) && l.Contains("boom"));
            Assert.Contains("w " + marker, File.ReadAllText(FileLogger.LogFilePath!));
        }
        finally
        {
            // Unsubscribing keeps this handler from outliving the test on the static event.
            FileLogger.LineLogged -= OnLine;
        }
    }

    [Fact]
    public async Task Probe_measures_an_open_port_and_fails_on_a_closed_one()
    {
        // Port 0 lets the system pick a free port. Once the listener stops, that port refuses
        // connections and the probe returns -1.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await PhysicalTcpProbe.MeasureAsync("127.0.0.1", openPort) >= 0);
        listener.Stop();
        Assert.Equal(-1, await PhysicalTcpProbe.MeasureAsync("127.0.0.1", openPort));
    }
}
