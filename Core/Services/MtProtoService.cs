namespace ELTATOR.Core.Services;

/// <summary>The MTProto proxy of the server configuration, for Telegram.</summary>
public class MtProtoService
{
    private readonly ConfigService _configService;

    public MtProtoService(ConfigService configService)
    {
        _configService = configService;
    }

    public async Task<string> GetProxyLinkAsync()
    {
        var proxy = (await _configService.LoadConfigAsync()).MtProto;
        if (proxy == null || string.IsNullOrEmpty(proxy.Host))
            throw new InvalidOperationException("В конфигурации нет прокси для Telegram.");
        return $"https://t.me/proxy?server={Uri.EscapeDataString(proxy.Host)}&port={proxy.Port}&secret={Uri.EscapeDataString(proxy.Secret)}";
    }
}
