using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>VK / Google sign-in: opens the server's sign-in page in the browser and polls the server for its result.</summary>
public class OAuthService : IDisposable
{
    private readonly ApiClient _api;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _giveUpAfter;
    private readonly Action<string> _openBrowser;
    private readonly object _gate = new();
    private CancellationTokenSource? _current;

    /// <param name="openBrowser">Opens the sign-in page; UrlLauncher.SafeOpen when null.</param>
    public OAuthService(ApiClient api, TimeSpan? pollInterval = null, TimeSpan? giveUpAfter = null, Action<string>? openBrowser = null)
    {
        _api = api;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        _giveUpAfter = giveUpAfter ?? TimeSpan.FromMinutes(3);
        _openBrowser = openBrowser ?? UrlLauncher.SafeOpen;
    }

    /// <summary>Throws OperationCanceledException when cancelled or when no answer came in time.</summary>
    public async Task<OAuthResult> AuthorizeAsync(string provider, string hwid, string mode, string uuid, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_giveUpAfter);
        lock (_gate)
        {
            _current?.Cancel();
            _current = cts;
        }
        try
        {
            var start = (await _api.StartOAuthAsync(provider, hwid, mode, uuid, cts.Token))!;
            _openBrowser(start.Url);
            var status = await _api.AwaitSignInAsync(start.State, _pollInterval, cts.Token);
            FileLogger.Log($"OAuth {provider} {mode}: {status.Status}");
            return status.Status == "ok"
                ? new OAuthResult { Success = true, Account = status.Account }
                : new OAuthResult { ErrorCode = status.Status };
        }
        finally
        {
            lock (_gate)
                if (_current == cts) _current = null;
        }
    }

    public void CancelCurrentAuth()
    {
        lock (_gate)
        {
            _current?.Cancel();
            _current = null;
        }
    }

    public void Dispose() => CancelCurrentAuth();
}
