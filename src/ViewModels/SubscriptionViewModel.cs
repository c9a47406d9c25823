/*
 * Backs the subscription screen. LoadDataAsync fills traffic and expiry figures from saved
 * settings, then fetches tariffs and payment history in parallel and splits the tariffs into
 * combo, gb and vpn lists. PurchaseAsync creates a payment, opens its confirmation URL through the
 * shell, and polls the payment status until success, cancellation or a ten-minute limit. On
 * success it copies fresh link data into settings, clears every Notified* flag so the threshold
 * notices can fire again, and reloads the figures and history. IsLoading and IsProcessingPayment
 * keep each command from running twice at once.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public partial class SubscriptionViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;
    private readonly ApiClient _apiClient;

    /// <summary>
    /// The toolkit generates public properties from these fields (RemainingGb, TotalGb and so on)
    /// that raise change notifications when set.
    /// </summary>
    [ObservableProperty] private double _remainingGb;
    [ObservableProperty] private double _totalGb;
    [ObservableProperty] private double _trafficPercent;
    [ObservableProperty] private bool _isSubscriptionExpired;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isProcessingPayment;
    [ObservableProperty] private bool _hasHistory;

    [ObservableProperty] private ObservableCollection<TariffItem> _comboTariffs = new();
    [ObservableProperty] private ObservableCollection<TariffItem> _gbTariffs = new();
    [ObservableProperty] private ObservableCollection<TariffItem> _vpnTariffs = new();
    [ObservableProperty] private ObservableCollection<PaymentHistoryItem> _paymentHistory = new();

    [ObservableProperty] private string _trafficText = string.Empty;
    [ObservableProperty] private string _expiresAtText = string.Empty;
    [ObservableProperty] private string _paymentStatus = string.Empty;

    public SubscriptionViewModel(SettingsService settingsService, ApiClient apiClient)
    {
        _settingsService = settingsService;
        _apiClient = apiClient;
    }

    /// <summary>
    /// Exposed to the view as LoadDataCommand; the toolkit drops the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (IsLoading) return;
        try
        {
            IsLoading = true;
            PaymentStatus = string.Empty;

            // Load subscription info from local settings first
            LoadSubscriptionInfo();

            // Then fetch tariffs and history from server
            var tariffsTask = _apiClient.GetTariffsAsync();
            // LoadHistorySafe catches its own errors, so a history failure cannot fault WhenAll. A
            // tariff failure jumps to the catch and leaves the three tariff lists as they were.
            var historyTask = LoadHistorySafe();
            await Task.WhenAll(tariffsTask, historyTask);

            var allTariffs = await tariffsTask;
            // Categories must match exactly; tariffs with any other category appear in no list.
            ComboTariffs = new ObservableCollection<TariffItem>(allTariffs.Where(t => t.Category == "combo"));
            GbTariffs = new ObservableCollection<TariffItem>(allTariffs.Where(t => t.Category == "gb"));
            VpnTariffs = new ObservableCollection<TariffItem>(allTariffs.Where(t => t.Category == "vpn"));
        }
        catch (Exception ex)
        {
            FileLogger.Error("Failed to load subscription data", ex);
        }
        finally { IsLoading = false; }
    }

    private void LoadSubscriptionInfo()
    {
        var settings = _settingsService.Settings;
        RemainingGb = settings.RemainingGb;
        TotalGb = settings.TotalGb;
        // For example, 3 of 50 GB gives 6%. Remaining above total is capped at 100, and a zero
        // total gives 0 instead of dividing by zero.
        TrafficPercent = TotalGb > 0 ? Math.Min(100, (RemainingGb / TotalGb) * 100) : 0;
        TrafficText = $"{RemainingGb:F1} / {TotalGb:F0} ГБ";

        if (!string.IsNullOrEmpty(settings.ExpiresAt))
        {
            if (DateTime.TryParse(settings.ExpiresAt, out var exp))
            {
                ExpiresAtText = $"Подписка до: {exp:dd.MM.yyyy}";
                IsSubscriptionExpired = exp < DateTime.UtcNow;
            }
            else
            {
                // An unparseable date is shown as stored and treated as not expired.
                ExpiresAtText = "Подписка до: " + settings.ExpiresAt;
                IsSubscriptionExpired = false;
            }
        }
        else
        {
            ExpiresAtText = "Подписка не активна";
            IsSubscriptionExpired = true;
        }

        // Replaces the text both when no date is stored and when the parsed date has passed.
        if (IsSubscriptionExpired)
            ExpiresAtText = "Подписка истекла";
    }

    /// <summary>
    /// Requests up to 20 entries. On failure it logs, hides the history and keeps the previous
    /// PaymentHistory collection.
    /// </summary>
    private async Task LoadHistorySafe()
    {
        try
        {
            var hwid = _settingsService.Settings.Hwid;
            var history = await _apiClient.GetPaymentHistoryAsync(hwid, 20);
            PaymentHistory = new ObservableCollection<PaymentHistoryItem>(history);
            HasHistory = history.Count > 0;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Failed to load payment history", ex);
            HasHistory = false;
        }
    }

    /// <summary>
    /// Exposed as PurchaseCommand; the command parameter is the tariff SKU.
    /// </summary>
    [RelayCommand]
    private async Task PurchaseAsync(string? sku)
    {
        // A null or empty SKU, or a payment already in progress, is ignored without changing the
        // status text.
        if (string.IsNullOrEmpty(sku) || IsProcessingPayment) return;
        try
        {
            IsProcessingPayment = true;
            PaymentStatus = "Создание платежа...";

            var hwid = _settingsService.Settings.Hwid;
            var payResponse = await _apiClient.CreatePaymentAsync(hwid, sku);

            // Without a confirmation URL there is nothing to open. The server's error text is
            // shown if present, otherwise a fallback.
            if (payResponse == null || string.IsNullOrEmpty(payResponse.ConfirmationUrl))
            {
                PaymentStatus = "Ошибка: " + (payResponse?.Error ?? "нет ссылки на оплату");
                return;
            }

            // Open payment page
            Process.Start(new ProcessStartInfo
            {
                FileName = payResponse.ConfirmationUrl,
                UseShellExecute = true
            });

            PaymentStatus = $"Ожидание оплаты...";

            // Poll for payment status every 5s, for at most 10 minutes
            var orderId = payResponse.OrderId;
            var pollStart = DateTime.UtcNow;
            const int maxPollDurationMinutes = 10;

            // Each pass waits 5 s before polling, so the first check comes 5 s after the page
            // opens, and at most about 120 polls fit in ten minutes. Elapsed time is tested before
            // the wait, so the last poll can land slightly after the limit.
            while (DateTime.UtcNow - pollStart < TimeSpan.FromMinutes(maxPollDurationMinutes))
            {
                await Task.Delay(5000);
                // Errors from a single poll are swallowed and polling continues. Any status other
                // than "succeeded" or "canceled" also keeps the loop going.
                try
                {
                    var status = await _apiClient.CheckPaymentStatusAsync(hwid, orderId);
                    if (status?.Status == "succeeded")
                    {
                        PaymentStatus = "Оплата прошла успешно!";
                        // Refresh link status
                        var linkResult = await _apiClient.CheckLinkStatus(hwid);
                        // If link status cannot be fetched, success is still reported and history
                        // reloaded, but the stored traffic and expiry stay unchanged.
                        if (linkResult != null)
                        {
                            _settingsService.Settings.RemainingGb = linkResult.RemainingGb;
                            _settingsService.Settings.TotalGb = linkResult.TotalGb;
                            _settingsService.Settings.ExpiresAt = linkResult.ExpiresAt;
                            _settingsService.Save();
                            _settingsService.UpdateUuidIfChanged(linkResult.Uuid);
                            // Clearing every flag after a purchase lets each traffic and expiry
                            // notice fire again on the next monitor check. This call saves the
                            // settings a second time.
                            ResetNotificationFlags();
                            LoadSubscriptionInfo();
                        }
                        await LoadHistorySafe();
                        return;
                    }
                    if (status?.Status == "canceled")
                    {
                        PaymentStatus = "Оплата отменена";
                        return;
                    }
                }
                catch { }
            }

            PaymentStatus = "Время ожидания истекло. Проверьте статус позже.";
        }
        catch (Exception ex)
        {
            // Catches failures from creating the payment or from opening the URL; poll errors
            // never reach here.
            PaymentStatus = "Ошибка: " + ex.Message;
            FileLogger.Error("Payment failed", ex);
        }
        finally { IsProcessingPayment = false; }
    }

    /// <summary>
    /// All nine flags are cleared at once, whatever the new figures are; the next Check sets again
    /// any flag whose band already applies.
    /// </summary>
    private void ResetNotificationFlags()
    {
        var s = _settingsService.Settings;
        s.NotifiedTraffic10Gb = false;
        s.NotifiedTraffic5Gb = false;
        s.NotifiedTraffic1Gb = false;
        s.NotifiedTraffic0Gb = false;
        s.NotifiedDays15 = false;
        s.NotifiedDays10 = false;
        s.NotifiedDays5 = false;
        s.NotifiedDays3 = false;
        s.NotifiedDays1 = false;
        _settingsService.Save();
    }
}
