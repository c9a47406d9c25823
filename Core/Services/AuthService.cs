using System.Security.Cryptography;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>Sign-in with a Telegram pair code or a browser result, restore of the server's binding, sign-out.</summary>
public class AuthService
{
    private readonly ApiClient _api;
    private readonly SettingsService _settings;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _recoveryInterval;
    private readonly object _gate = new();
    private CancellationTokenSource? _recovery;

    public event Action<string>? StatusMessage;
    public event Action<string>? PairRegistrationFailed;
    /// <summary>The server's binding was applied (restore, recovery or a redeemed friend link).</summary>
    public event Action? BindingRestored;

    public AuthService(ApiClient api, SettingsService settings, TimeSpan? pollInterval = null, TimeSpan? recoveryInterval = null)
    {
        _api = api;
        _settings = settings;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        _recoveryInterval = recoveryInterval ?? TimeSpan.FromSeconds(30);
    }

    public string GeneratePairCode() => RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");

    /// <summary>Registers the code for this hwid (and the account uuid when linking); a refusal raises PairRegistrationFailed and throws.</summary>
    public async Task<PairRegistrationResponse> RegisterAccountPairAsync(string code, bool link, CancellationToken ct)
    {
        var settings = _settings.Settings;
        try
        {
            return (await _api.RegisterPairAsync(code, settings.Hwid, link ? settings.Uuid : null, ct))!;
        }
        catch (HttpRequestException ex)
        {
            FileLogger.Warning($"Pair registration failed: {ex.Message}");
            PairRegistrationFailed?.Invoke(ex.Message);
            throw;
        }
    }

    /// <summary>Waits for the bot's confirmation: null once the account is applied, else the server's error code.</summary>
    public async Task<string?> AwaitAccountPairAsync(string code, string pairToken, bool link, CancellationToken ct)
    {
        var saved = _settings.Settings;
        var result = await _api.AwaitSignInAsync(pairToken, _pollInterval, ct);
        ct.ThrowIfCancellationRequested();
        FileLogger.Log($"Pair code {code}: {result.Status}");
        return result.Status == "ok" ? Apply(result.Account!, link, saved) : result.Status;
    }

    public Task CompleteOAuthAsync(OAuthResult result, bool link, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (Apply(result.Account!, link, _settings.Settings) != null)
            throw new InvalidOperationException("Аккаунт изменился во время подтверждения.");
        return Task.CompletedTask;
    }

    /// <summary>Asks the server whether this hwid is bound and applies the account if so.</summary>
    public async Task<bool> TryRestoreBindingAsync(CancellationToken ct)
    {
        var saved = _settings.Settings;
        var binding = await _api.CheckLinkStatus(saved.Hwid, ct);
        if (binding is not { Linked: true } || !ReferenceEquals(saved, _settings.Settings)) return false;
        Apply(binding, false, saved);
        FileLogger.Log("Binding restored");
        StatusMessage?.Invoke("Привязка восстановлена.");
        BindingRestored?.Invoke();
        return true;
    }

    /// <summary>Retries TryRestoreBindingAsync in the background while the device is unlinked and not signed out.</summary>
    public void StartBindingRecovery()
    {
        lock (_gate)
        {
            if (_recovery != null || !NeedsRecovery()) return;
            _recovery = new CancellationTokenSource();
            _ = RecoverAsync(_recovery);
        }
    }

    public void StopBindingRecovery()
    {
        lock (_gate)
        {
            _recovery?.Cancel();
            _recovery = null;
        }
    }

    /// <summary>Replaces the settings with a fresh signed-out instance that keeps the hwid and the server address.</summary>
    public void SignOut()
    {
        StopBindingRecovery();
        var old = _settings.Settings;
        _settings.Replace(new AppSettings { Hwid = old.Hwid, ApiBaseUrl = old.ApiBaseUrl, IsSignedOut = true });
        FileLogger.Log("Signed out");
    }

    private bool NeedsRecovery() => !_settings.Settings.IsLinked && !_settings.Settings.IsSignedOut;

    private async Task RecoverAsync(CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            while (NeedsRecovery())
            {
                try
                {
                    if (await TryRestoreBindingAsync(ct)) break;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    FileLogger.Warning($"Binding recovery: {ex.Message}");
                }
                await Task.Delay(_recoveryInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_gate)
                if (_recovery == cts) _recovery = null;
        }
    }

    /// <summary>Writes the account to the settings; a link whose account changed meanwhile gives "account_changed".</summary>
    private string? Apply(LinkStatusResponse account, bool link, AppSettings saved)
    {
        var s = _settings.Settings;
        if (link && (!ReferenceEquals(saved, s) || account.Uuid != s.Uuid)) return "account_changed";
        s.IsLinked = account.Linked;
        s.IsSignedOut = false;
        s.Uuid = account.Uuid ?? string.Empty;
        s.OwnerUserId = account.OwnerUserId;
        s.RemainingGb = account.RemainingGb;
        s.TotalGb = account.TotalGb;
        s.ExpiresAt = account.ExpiresAt;
        s.TelegramAccountId = account.TelegramId;
        s.VkAccountUserId = account.VkUserId;
        s.VkAccountName = account.VkName;
        s.GoogleAccountUserId = account.GoogleUserId;
        s.GoogleAccountName = account.GoogleName;
        _settings.Save();
        return null;
    }
}
