using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>The server configuration, fetched once and kept until InvalidateCache.</summary>
public class ConfigService
{
    private readonly ApiClient _apiClient;
    private ServerConfig? _cached;

    public ConfigService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<ServerConfig> LoadConfigAsync()
    {
        var config = _cached;
        if (config != null) return config;
        config = await _apiClient.GetServerConfigAsync()
                 ?? throw new InvalidOperationException("Не удалось загрузить конфигурацию серверов.");
        _cached = config;
        return config;
    }

    public void InvalidateCache() => _cached = null;
}
