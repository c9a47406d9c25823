using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

/// <summary>Reports the session to the server at once and then every interval while connected.</summary>
public class HeartbeatService : IDisposable
{
    private readonly ApiClient _apiClient;
    private readonly SettingsService _settingsService;
    private readonly TimeSpan _interval;
    private CancellationTokenSource? _cts;
    private string _mode = string.Empty;

    public HeartbeatService(ApiClient apiClient, SettingsService settingsService, TimeSpan? interval = null)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
        _interval = interval ?? TimeSpan.FromSeconds(60);
    }

    public void Start(string mode, string networkType)
    {
        Stop();
        _mode = mode;
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(networkType, cts.Token));
    }

    public void UpdateMode(string mode) => _mode = mode;

    public void Stop()
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
    }

    private async Task RunAsync(string networkType, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            do
            {
                try
                {
                    await _apiClient.SendHeartbeatAsync(_settingsService.Settings.Hwid, _mode, networkType, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    FileLogger.Warning("Heartbeat failed: " + ex.Message);
                }
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
    }

    public void Dispose() => Stop();
}
