using System.Text.Json;
using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

/// <summary>Domains that bypass the tunnel: fetched from the server, cached in whitelist.json for offline starts.</summary>
public class WhitelistService
{
    private readonly ApiClient _apiClient;
    private readonly string _cachePath;

    public IReadOnlyList<string> Domains { get; private set; } = Array.Empty<string>();

    public WhitelistService(ApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _cachePath = Path.Combine(settingsService.DataDirectory, "whitelist.json");
    }

    public void LoadCache()
    {
        try
        {
            if (File.Exists(_cachePath))
                Domains = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_cachePath)) ?? new List<string>();
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Whitelist cache unreadable: " + ex.Message);
        }
    }

    public async Task RefreshAsync()
    {
        var response = await _apiClient.GetWhitelistAsync();
        if (response == null) return;
        Domains = response.Domains;
        File.WriteAllText(_cachePath, JsonSerializer.Serialize(response.Domains));
        FileLogger.Log($"Whitelist refreshed: {Domains.Count} domains");
    }
}
