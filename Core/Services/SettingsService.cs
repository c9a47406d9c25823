using System.Text.Json;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>Loads and saves settings.json in the app's data folder.</summary>
public class SettingsService
{
    public static readonly string DefaultDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELTATOR");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _path;

    public string DataDirectory { get; }
    public AppSettings Settings { get; private set; }

    public SettingsService(HwidGenerator hwidGenerator, string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? DefaultDirectory;
        Directory.CreateDirectory(DataDirectory);
        _path = Path.Combine(DataDirectory, "settings.json");
        Settings = Load();
        if (string.IsNullOrEmpty(Settings.Hwid))
        {
            Settings.Hwid = hwidGenerator.GetHwid();
            Save();
        }
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Settings file unreadable, using defaults", ex);
        }
        return new AppSettings();
    }

    public void Save()
    {
        lock (_gate)
        {
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Settings, JsonOptions));
            File.Move(temp, _path, overwrite: true);
        }
    }

    /// <summary>Puts a new settings instance in place (sign-out), so ReferenceEquals checks see the change, and saves it.</summary>
    public void Replace(AppSettings settings)
    {
        Settings = settings;
        Save();
    }

    public void UpdateTraffic(double remaining, double total)
    {
        Settings.RemainingGb = remaining;
        Settings.TotalGb = total;
        Save();
    }

    public void UpdateUuidIfChanged(string? uuid)
    {
        if (string.IsNullOrEmpty(uuid) || uuid == Settings.Uuid) return;
        Settings.Uuid = uuid;
        Save();
    }
}
