/*
 * Drives the sign-in and account-linking screen through three kinds of flow: a Telegram pair-code
 * flow, a browser OAuth flow for "vk" or "google", and a server-side binding restore. Progress is
 * exposed to the UI through observable properties. Each flow first calls CancelAll and then keeps
 * its own CancellationTokenSource in a dedicated field. In its finally block a flow resets shared
 * state only if that field still holds its own source, so an older flow that finishes late cannot
 * clear a newer one. Pair and browser flows capture the Settings object before awaiting and drop
 * the result if the reference has changed. A successful flow refreshes the summary and raises
 * AccountUpdated, while an "account_conflict" error enables SwitchAccount.
 */
namespace ELTATOR.App.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

public partial class AuthViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly SettingsService _settingsService;
    private readonly OAuthService _oauthService;
    /// <summary>
    /// Each source belongs to one running flow. CancelAll cancels, disposes and nulls all three,
    /// and a flow compares the field with its local copy to find out whether it has been
    /// superseded.
    /// </summary>
    private CancellationTokenSource? _pairingCts;
    private CancellationTokenSource? _browserCts;
    private CancellationTokenSource? _restoreCts;
    /// <summary>
    /// Holds the provider whose attempt returned account_conflict. ShowAccountError sets it,
    /// CancelAll clears it, and SwitchAccount reads it.
    /// </summary>
    private string _conflictProvider = "";

    [ObservableProperty] private bool _hasAccountConflict;
    [ObservableProperty] private bool _isRecoveryAvailable;
    [ObservableProperty] private bool _isSigningOut;
    [ObservableProperty] private bool _canLinkVk = true;
    [ObservableProperty] private bool _canLinkGoogle = true;
    [ObservableProperty] private bool _canLinkTelegram = true;
    [ObservableProperty] private string _accountSummary = "";

    [ObservableProperty] private string _pairCode = "";
    [ObservableProperty] private string _pairCodeFormatted = "";
    [ObservableProperty] private BitmapImage? _qrCodeImage;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _timerText = "";

    /// <summary>
    /// These four flags make up IsAuthenticating, so changing any of them also raises a change
    /// notification for that property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticating))]
    private bool _isPairing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticating))]
    private bool _isWaitingTelegram;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticating))]
    private bool _isWaitingBrowser;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticating))]
    private bool _isRestoringLink;

    public event Action<string>? SwitchAccountRequested;
    public event Action? AccountUpdated;

    /// <summary>
    /// A stored id above zero counts as a linked method, which turns the matching Can-link flag
    /// off. For example, if only GoogleAccountUserId is 7 and GoogleAccountName is empty, the
    /// summary lists just "Google". If no id is above zero, the add-a-method prompt is shown
    /// instead.
    /// </summary>
    public void RefreshAccount()
    {
        var settings = _settingsService.Settings;
        IsRecoveryAvailable = !settings.IsSignedOut;
        CanLinkVk = settings.VkAccountUserId <= 0;
        CanLinkGoogle = settings.GoogleAccountUserId <= 0;
        CanLinkTelegram = settings.TelegramAccountId <= 0;
        var methods = new List<string>();
        if (!CanLinkVk) methods.Add("ВКонтакте" + (string.IsNullOrEmpty(settings.VkAccountName) ? "" : ": " + settings.VkAccountName));
        if (!CanLinkGoogle) methods.Add("Google" + (string.IsNullOrEmpty(settings.GoogleAccountName) ? "" : ": " + settings.GoogleAccountName));
        if (!CanLinkTelegram) methods.Add("Telegram");
        AccountSummary = methods.Count == 0 ? "Добавьте удобный способ входа в этот аккаунт." : "Подключены: " + string.Join(", ", methods);
    }

    public bool IsAuthenticating => IsPairing || IsWaitingTelegram || IsWaitingBrowser || IsRestoringLink;

    /// <summary>
    /// RefreshAccount runs before the handlers are attached, so the link flags are correct from the
    /// start. Both handlers move onto the UI dispatcher before touching bound properties, and they
    /// do nothing when Application.Current is null.
    /// </summary>
    public AuthViewModel(AuthService authService, SettingsService settingsService, OAuthService oauthService)
    {
        _authService = authService;
        _settingsService = settingsService;
        _oauthService = oauthService;
        RefreshAccount();
        _authService.StatusMessage += msg =>
            Application.Current?.Dispatcher.Invoke(() => StatusMessage = msg);
        // When code registration fails, this clears the code, QR image and timer and ends pairing.
        // The event argument is ignored.
        _authService.PairRegistrationFailed += _ => Application.Current?.Dispatcher.Invoke(() =>
        {
            PairCode = "";
            PairCodeFormatted = "";
            QrCodeImage = null;
            TimerText = "";
            IsPairing = false;
        });
    }

    /// <summary>
    /// StartPairing and StartTelegram both run the login variant of the pair flow. Only
    /// LinkTelegram passes link: true.
    /// </summary>
    [RelayCommand]
    private Task StartPairingAsync() => StartAccountPairAsync(link: false);

    [RelayCommand]
    private Task StartTelegramAsync() => StartAccountPairAsync(link: false);

    [RelayCommand]
    private Task LinkTelegramAsync() => StartAccountPairAsync(link: true);

    [RelayCommand]
    private void CopyPairCode()
    {
        // Acts only on a full 8-character code, so the empty string left after cancellation or
        // failure is rejected.
        if (PairCode.Length == 8)
            Clipboard.SetText(PairCode);
    }

    [RelayCommand]
    private void OpenTelegramLink()
    {
        if (PairCode.Length == 8)
            UrlLauncher.SafeOpen($"https://t.me/SampleServiceBot?start=pair_{PairCode}");
    }

    /// <summary>
    /// Registers a fresh code, shows it as text and QR, starts the five-minute countdown, then
    /// waits for confirmation from the bot. Every await is followed by a cancellation check so a
    /// superseded flow stops before touching the UI.
    /// </summary>
    private async Task StartAccountPairAsync(bool link)
    {
        if (IsSigningOut) return;
        CancelAll();
        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        _pairingCts = cts;
        IsPairing = true;
        var code = _authService.GeneratePairCode();
        StatusMessage = "Регистрация кода...";
        try
        {
            var saved = _settingsService.Settings;
            var registration = await _authService.RegisterAccountPairAsync(code, link, ct);
            ct.ThrowIfCancellationRequested();
            // If the settings object was replaced during registration, the flow exits silently.
            // The finally block still ends pairing.
            if (!ReferenceEquals(saved, _settingsService.Settings)) return;

            PairCode = code;
            // Splits the code into two halves separated by two spaces, so "ABCD1234" is shown as
            // "ABCD  1234".
            PairCodeFormatted = $"{code[..4]}  {code[4..]}";
            var botUrl = $"https://t.me/SampleServiceBot?start=pair_{code}";
            QrCodeImage = LoadBitmapFromBytes(QrCodeHelper.GeneratePng(botUrl, 10));
            // Started without awaiting and given the same token, so cancelling this flow also
            // stops the countdown.
            _ = RunTimerAsync(ct);

            StatusMessage = "Подтвердите код в @SampleServiceBot с устройства, где доступен Telegram.";
            // A null result means the code was confirmed. Anything else is an error code that
            // ShowAccountError turns into a message.
            var error = await _authService.AwaitAccountPairAsync(code, registration.PairToken, link, ct);
            ct.ThrowIfCancellationRequested();
            if (error is not null)
            {
                ShowAccountError(error, "telegram");
                return;
            }

            RefreshAccount();
            AccountUpdated?.Invoke();
            StatusMessage = link ? "Telegram привязан к вашему аккаунту." : "Вход выполнен.";
        }
        catch (OperationCanceledException)
        {
            // Canceled by the user or by switching authentication methods.
        }
        catch (Exception ex)
        {
            // The error is shown only while this flow is still current and uncancelled. A flow
            // already replaced by CancelAll stays quiet.
            if (!ct.IsCancellationRequested && _pairingCts == cts)
            {
                StatusMessage = $"Ошибка: {ex.Message}";
            }
        }
        finally
        {
            // Only the flow that still owns the field tears it down. Cancel comes before Dispose
            // so the background timer sharing this token stops.
            if (_pairingCts == cts)
            {
                cts.Cancel();
                cts.Dispose();
                _pairingCts = null;
                IsPairing = false;
            }
        }
    }

    [RelayCommand]
    private Task StartVkAsync() => StartBrowserAsync("vk");

    [RelayCommand]
    private Task StartGoogleAsync() => StartBrowserAsync("google");

    [RelayCommand]
    private Task LinkVkAsync() => StartBrowserAsync("vk", link: true);

    [RelayCommand]
    private Task LinkGoogleAsync() => StartBrowserAsync("google", link: true);

    [RelayCommand]
    private void SwitchAccount()
    {
        var conflict = _conflictProvider;
        if (!HasAccountConflict || string.IsNullOrEmpty(conflict)) return;
        CancelAll();
        SwitchAccountRequested?.Invoke(conflict);
    }

    /// <summary>
    /// "telegram" selects the pair flow. Any other string is passed as the provider name to the
    /// browser flow in login mode.
    /// </summary>
    public Task StartLoginAsync(string provider)
        => provider == "telegram" ? StartAccountPairAsync(link: false) : StartBrowserAsync(provider);

    private async Task StartBrowserAsync(string provider, bool link = false)
    {
        if (IsSigningOut) return;
        CancelAll();
        // Linking requires a linked, signed-in account. This check runs after CancelAll, so any
        // running flow is stopped even when the request is refused.
        if (link && (!_settingsService.Settings.IsLinked || _settingsService.Settings.IsSignedOut))
        {
            StatusMessage = "Сначала войдите в аккаунт.";
            return;
        }
        var cts = new CancellationTokenSource();
        _browserCts = cts;
        IsWaitingBrowser = true;
        var ct = cts.Token;
        StatusMessage = "Подготавливаем вход...";

        try
        {
            StatusMessage = link
                ? "Подтвердите привязку в браузере."
                : "Завершите вход в браузере.";
            var saved = _settingsService.Settings;
            // Both modes send the device Hwid. Only link mode sends the current Uuid, and login
            // sends an empty one.
            var result = await _oauthService.AuthorizeAsync(
                provider,
                saved.Hwid,
                link ? "link" : "login",
                link ? saved.Uuid : "",
                ct);

            ct.ThrowIfCancellationRequested();
            if (!result.Success)
            {
                ShowAccountError(result.ErrorCode, provider);
                return;
            }

            // Provider errors are still shown when settings changed. Completing the OAuth result
            // is skipped in that case so it is not applied to a different account state.
            if (!ReferenceEquals(saved, _settingsService.Settings)) return;
            await _authService.CompleteOAuthAsync(result, link, ct);
            RefreshAccount();
            AccountUpdated?.Invoke();
            StatusMessage = link ? "Способ входа привязан к вашему аккаунту." : "Вход выполнен.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation that this view model did not request came from inside the
            // authorization call itself. It is reported as a timeout.
            if (!ct.IsCancellationRequested && _browserCts == cts)
            {
                StatusMessage = "Время ожидания истекло. Попробуйте снова.";
            }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested && _browserCts == cts)
            {
                StatusMessage = $"Не удалось завершить вход: {ex.Message}";
            }
        }
        finally
        {
            // The source is disposed and the flag cleared only if no newer browser flow has taken
            // the field.
            if (_browserCts == cts)
            {
                cts.Dispose();
                _browserCts = null;
                IsWaitingBrowser = false;
            }
        }
    }

    /// <summary>
    /// Only "account_conflict" sets the conflict flag and remembers the provider for SwitchAccount.
    /// Every other code clears it, and unknown codes get the generic retry message.
    /// </summary>
    private void ShowAccountError(string error, string provider)
    {
        HasAccountConflict = error == "account_conflict";
        _conflictProvider = HasAccountConflict ? provider : "";
        StatusMessage = error switch
        {
            "account_conflict" =>
                "Этот способ входа уже связан с другим аккаунтом ELTATOR. Текущий аккаунт не изменён. Можно выйти и войти в другой аккаунт.",
            "provider_already_linked" =>
                "К текущему аккаунту уже привязан другой профиль этого сервиса.",
            "account_changed" =>
                "Аккаунт изменился во время подтверждения. Начните привязку снова.",
            "access_denied" => "Вход отменён в браузере.",
            "expired" => "Срок действия кода истёк. Получите новый код.",
            "google_desktop_not_configured" =>
                "Вход через Google на Windows пока не настроен на сервере. Выберите другой способ входа.",
            "provider_config_changed" => "Настройки входа на сервере изменились. Начните вход снова.",
            _ => "Не удалось подтвердить вход. Попробуйте снова.",
        };
    }

    [RelayCommand]
    private async Task RestoreLinkAsync()
    {
        if (IsSigningOut) return;
        CancelAll();
        // The 12-second timeout raises OperationCanceledException. That exception is reported as
        // the server not responding, unless CancelAll already cleared _restoreCts.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        _restoreCts = cts;
        IsRestoringLink = true;
        StatusMessage = "Проверяем сохранённую на сервере привязку...";
        try
        {
            var restored = await _authService.TryRestoreBindingAsync(cts.Token);
            if (!restored)
                StatusMessage = "Привязка пока не подтверждена. Проверьте сеть или выберите способ входа.";
        }
        catch (OperationCanceledException)
        {
            if (_restoreCts == cts)
                StatusMessage = "Сервер не ответил вовремя. Попробуйте снова.";
        }
        catch (Exception ex)
        {
            if (_restoreCts == cts)
                StatusMessage = $"Не удалось проверить привязку: {ex.Message}";
        }
        finally
        {
            if (_restoreCts == cts)
            {
                cts.Dispose();
                _restoreCts = null;
                IsRestoringLink = false;
            }
        }
    }

    [RelayCommand]
    private void CancelAuthentication()
    {
        CancelAll();
        StatusMessage = "Вход отменён.";
    }

    /// <summary>
    /// Counts down five minutes in one-second steps. With 65 seconds left, remaining.Minutes is 1
    /// and Seconds is 5, shown as "1:05". After ConfigureAwait(false) the loop may continue off the
    /// UI thread, which is why each update goes through the dispatcher.
    /// </summary>
    private async Task RunTimerAsync(CancellationToken ct)
    {
        var endTime = DateTime.UtcNow.AddMinutes(5);
        while (!ct.IsCancellationRequested && DateTime.UtcNow < endTime)
        {
            var remaining = endTime - DateTime.UtcNow;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The token is checked again inside the dispatcher call, because cancellation can
                // land between the loop check and the UI update.
                if (!ct.IsCancellationRequested)
                    TimerText = $"Действителен: {remaining.Minutes}:{remaining.Seconds:D2}";
            });
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
        // "Expired" is written only when the full five minutes ran out, not when the flow was
        // cancelled.
        if (!ct.IsCancellationRequested)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!ct.IsCancellationRequested)
                    TimerText = "Истёк";
            });
        }
    }

    /// <summary>
    /// Stops both services' pending work, then cancels, disposes and nulls every flow source.
    /// Nulling the fields is what makes each pending flow's ownership check fail, so their finally
    /// blocks skip cleanup. The on-screen code, timer, flags and conflict state are reset here
    /// directly.
    /// </summary>
    public void CancelAll()
    {
        _authService.StopBindingRecovery();
        _oauthService.CancelCurrentAuth();
        _pairingCts?.Cancel(); _pairingCts?.Dispose(); _pairingCts = null;
        _browserCts?.Cancel(); _browserCts?.Dispose(); _browserCts = null;
        _restoreCts?.Cancel(); _restoreCts?.Dispose(); _restoreCts = null;
        IsPairing = false; IsWaitingTelegram = false;
        IsWaitingBrowser = false; IsRestoringLink = false;
        PairCode = ""; PairCodeFormatted = ""; QrCodeImage = null; TimerText = "";
        HasAccountConflict = false;
        _conflictProvider = "";
    }

    /// <summary>
    /// OnLoad decodes the pixels during EndInit, so the image no longer needs the stream once the
    /// using disposes it. Freeze makes the bitmap immutable and usable from other threads.
    /// </summary>
    private static BitmapImage LoadBitmapFromBytes(byte[] pngBytes)
    {
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(pngBytes);
        bmp.BeginInit();
        bmp.StreamSource = ms;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
