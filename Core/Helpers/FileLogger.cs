using ELTATOR.Core.Services;

namespace ELTATOR.Core.Helpers;

/// <summary>Writes the day's log file under the app's data folder and keeps the recent lines for the log viewer.</summary>
public static class FileLogger
{
    private const int MaxRecentLines = 3000;
    private static readonly object Gate = new();
    private static readonly Queue<string> Recent = new();

    public static string LogDirectory { get; private set; } = Path.Combine(SettingsService.DefaultDirectory, "logs");
    public static string? LogFilePath { get; private set; }

    public static event Action<string>? LineLogged;

    public static void Initialize(string? directory = null)
    {
        lock (Gate)
        {
            LogDirectory = directory ?? Path.Combine(SettingsService.DefaultDirectory, "logs");
            Directory.CreateDirectory(LogDirectory);
            LogFilePath = Path.Combine(LogDirectory, $"eltator_{DateTime.Now:yyyyMMdd}.log");
        }
    }

    public static void Log(string message) => Write("INFO", message);

    public static void Warning(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex == null ? message : $"{message}: {ex}");

    public static IReadOnlyList<string> GetRecentLines()
    {
        lock (Gate) return Recent.ToList();
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (Gate)
        {
            Recent.Enqueue(line);
            if (Recent.Count > MaxRecentLines) Recent.Dequeue();
            if (LogFilePath != null)
            {
                try { File.AppendAllText(LogFilePath, line + Environment.NewLine); }
                catch { /* a log write never breaks the caller */ }
            }
        }
        LineLogged?.Invoke(line);
    }
}
