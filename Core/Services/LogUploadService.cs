using System.Text;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>
/// Uploads the current log file: by hand, and automatically after an error is logged (at most once
/// in <see cref="AutoGap"/>). One upload at a time; every attempt goes into log_uploads.json.
/// </summary>
public class LogUploadService
{
    private const int MaxHistory = 50;
    private static readonly TimeSpan AutoGap = TimeSpan.FromMinutes(30);
    private readonly ApiClient _apiClient;
    private readonly SettingsService _settingsService;
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly object _gate = new();
    private readonly string _historyPath;
    private readonly List<LogUploadEntry> _history;
    private DateTime _lastAuto = DateTime.MinValue;

    /// <summary>Status of automatic uploads (text, busy); a manual upload's caller reports its own.</summary>
    public event Action<string, bool>? UploadStatusChanged;

    public LogUploadService(ApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
        _historyPath = Path.Combine(settingsService.DataDirectory, "log_uploads.json");
        _history = JsonFile.Read<List<LogUploadEntry>>(_historyPath);
    }

    public void Start() => FileLogger.LineLogged += OnLineLogged;

    public Task<bool> UploadManualAsync(string? comment) => UploadAsync("manual", comment, auto: false);

    /// <summary>Newest first.</summary>
    public List<LogUploadEntry> GetHistory()
    {
        lock (_gate) return _history.ToList();
    }

    private void OnLineLogged(string line)
    {
        if (!line.Contains(" [ERROR] ")) return;
        lock (_gate)
        {
            if (DateTime.UtcNow - _lastAuto < AutoGap) return;
            _lastAuto = DateTime.UtcNow;
        }
        _ = Task.Run(() => UploadAsync("error", null, auto: true));
    }

    private async Task<bool> UploadAsync(string reason, string? comment, bool auto)
    {
        // An automatic upload gives way to one already running; a manual one waits its turn.
        if (auto) { if (!_busy.Wait(0)) return false; }
        else await _busy.WaitAsync();
        try
        {
            if (auto) UploadStatusChanged?.Invoke("Отправка диагностики…", true);
            FileLogger.Log($"Log upload ({reason})");
            long size = 0;
            bool ok;
            try
            {
                var log = ReadLog();
                size = log.Length;
                await _apiClient.UploadLogAsync(_settingsService.Settings.Hwid, reason, comment, Encoding.UTF8.GetString(log));
                ok = true;
            }
            catch (Exception ex)
            {
                // A warning, not an error, so a failed upload does not trigger the next one.
                FileLogger.Warning($"Log upload failed: {ex.Message}");
                ok = false;
            }
            Record(new LogUploadEntry { At = DateTime.Now, Ok = ok, Reason = reason, SizeText = SizeText(size) });
            if (auto) UploadStatusChanged?.Invoke(ok ? "Диагностика отправлена" : "Не удалось отправить диагностику", false);
            return ok;
        }
        finally
        {
            _busy.Release();
        }
    }

    private static byte[] ReadLog()
    {
        var path = FileLogger.LogFilePath ?? throw new InvalidOperationException("Журнал не ведётся.");
        // The logger may append meanwhile.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        file.CopyTo(copy);
        return copy.ToArray();
    }

    private static string SizeText(long bytes) => bytes < 1024 * 1024
        ? $"{bytes / 1024.0:F1} КБ"
        : $"{bytes / 1024.0 / 1024.0:F1} МБ";

    private void Record(LogUploadEntry entry)
    {
        lock (_gate)
        {
            _history.Insert(0, entry);
            if (_history.Count > MaxHistory) _history.RemoveRange(MaxHistory, _history.Count - MaxHistory);
            try { JsonFile.Write(_historyPath, _history); }
            catch (IOException ex) { FileLogger.Warning($"Log upload history not saved: {ex.Message}"); }
        }
    }
}
