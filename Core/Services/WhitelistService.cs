/*
 * Holds the tunnel-bypass domain list. LoadCache fills it from whitelist.json in the data
 * directory, and RefreshAsync replaces it from the API and writes the cache back.
 */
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

    public void LoadCache() => Domains = JsonFile.Read<List<string>>(_cachePath);

    public async Task RefreshAsync()
    {
        var response = await _apiClient.GetWhitelistAsync();
        // A null response leaves both the current list and the cache as they were.
        if (response == null) return;
        Domains = response.Domains;
        JsonFile.Write(_cachePath, response.Domains);
        FileLogger.Log($"Whitelist refreshed: {Domains.Count} domains");
    }
}
