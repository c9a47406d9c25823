/*
 * View model for a devices screen. It asks ApiClient for the devices tied to the Hwid stored in
 * SettingsService, sorts them into active and blocked lists, and offers relay commands to delete,
 * block or unblock, rename and set traffic limits. Each of those commands may confirm with the
 * user, calls the API, awaits LoadDevicesAsync, and only then sets StatusMessage, because the
 * reload clears it first. Separately, it polls the API for an invite page link, and it builds a
 * connect link from a friend token; both produce a frozen QR bitmap through LoadBitmapFromBytes.
 * Hwid is read from settings again on every request.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;
using ELTATOR.Core.Helpers;

namespace ELTATOR.App.ViewModels;

public partial class DevicesViewModel : ObservableObject
{
    private readonly FriendService _friendService;
    private readonly ApiClient _apiClient;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Also receives the error text when GenerateQrAsync fails, so the UI shows the failure in
    /// place of a token.
    /// </summary>
    [ObservableProperty]
    private string _friendToken = string.Empty;

    [ObservableProperty]
    private string _friendLink = string.Empty;

    [ObservableProperty]
    private BitmapImage? _qrCodeImage;

    /// <summary>
    /// LoadDevicesAsync replaces this and BlockedDevices with new collections rather than editing
    /// them, so bindings see one property change per reload.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceInfoResponse> _activeDevices = new();

    [ObservableProperty]
    private ObservableCollection<DeviceInfoResponse> _blockedDevices = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isBlockedExpanded = false;

    /// <summary>
    /// Set only from BlockedDevices.Count at the end of a successful load.
    /// </summary>
    [ObservableProperty]
    private int _blockedDevicesCount = 0;

    // ── Пригласительная ссылка ────────────────────────────────────────
    [ObservableProperty]
    private string _inviteStatus = string.Empty;

    [ObservableProperty]
    private string _inviteLink = string.Empty;

    [ObservableProperty]
    private BitmapImage? _inviteQrImage;

    /// <summary>
    /// Guards CreateInviteAsync against re-entry while a poll is running.
    /// </summary>
    [ObservableProperty]
    private bool _isInviteBusy;

    public DevicesViewModel(
        FriendService friendService,
        ApiClient apiClient,
        SettingsService settingsService)
    {
        _friendService = friendService;
        _apiClient = apiClient;
        _settingsService = settingsService;
    }

    // ── Открытые пригласительные ссылки ──────────────────────────────

    [RelayCommand]
    private async Task CreateInviteAsync()
    {
        // Repeated clicks do nothing during a poll; the finally block clears the flag on every
        // exit, early returns included.
        if (IsInviteBusy) return;
        IsInviteBusy = true;
        InviteStatus = "Готовим ссылку…";
        try
        {
            var hwid = _settingsService.Settings.Hwid;
            // Polling is limited to 90 seconds of wall time. The deadline is only checked at the
            // top of the loop, so a last request may start just before it and finish after it.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < deadline)
            {
                var data = await _apiClient.GetInviteAsync(hwid);
                // The checks run in a fixed order: no response at all, then an unlinked device,
                // then an error field. The first one that matches ends the poll with its message.
                if (data == null) { InviteStatus = "Сервис недоступен. Попробуйте позже."; return; }
                if (data.Linked == false) { InviteStatus = "Сначала привяжите устройство к аккаунту."; return; }
                if (!string.IsNullOrEmpty(data.Error)) { InviteStatus = "Сервис временно недоступен."; return; }

                // A link counts as ready only when the status is "ready" (case ignored) and
                // PageUrl is non-empty. Any other status falls through to the two-second wait and
                // another request.
                if (string.Equals(data.Status, "ready", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(data.PageUrl))
                {
                    InviteLink = data.PageUrl!;
                    var pngBytes = QrCodeHelper.GeneratePng(data.PageUrl!, 10);
                    InviteQrImage = LoadBitmapFromBytes(pngBytes);
                    InviteStatus = "Ссылка готова — отправьте её другу.";
                    return;
                }
                await Task.Delay(2000);
            }
            // Reached only when the deadline passes without a ready response.
            InviteStatus = "Не успели подготовить ссылку. Попробуйте ещё раз.";
        }
        catch (Exception ex)
        {
            // An exception from the request or from QR generation ends the poll at once; there is
            // no retry.
            FileLogger.Error("Invite request failed", ex);
            InviteStatus = "Ошибка запроса ссылки.";
        }
        finally
        {
            IsInviteBusy = false;
        }
    }

    [RelayCommand]
    private void CopyInviteLink()
    {
        if (!string.IsNullOrEmpty(InviteLink))
            Clipboard.SetText(InviteLink);
    }

    [RelayCommand]
    private void OpenInviteLink()
    {
        if (!string.IsNullOrEmpty(InviteLink))
            UrlLauncher.SafeOpen(InviteLink);
    }

    [RelayCommand]
    private async Task GenerateQrAsync()
    {
        try
        {
            // If the token request throws, FriendLink and QrCodeImage keep their previous values
            // and only FriendToken shows the error.
            FriendToken = await _friendService.GetFriendTokenAsync();
            FriendLink = $"eltator://connect/{FriendToken}";
            var pngBytes = QrCodeHelper.GeneratePng(FriendLink, 10);
            QrCodeImage = LoadBitmapFromBytes(pngBytes);
        }
        catch (Exception ex)
        {
            FriendToken = "Ошибка: " + ex.Message;
        }
    }

    /// <summary>
    /// Загружает список устройств.
    /// ВАЖНО: при ошибке НЕ стираем текущий список — пользователь видит старые данные.
    /// </summary>
    [RelayCommand]
    private async Task LoadDevicesAsync()
    {
        // StatusMessage is cleared here. This is why callers set their success text after awaiting
        // this method, not before.
        IsLoading = true;
        StatusMessage = string.Empty;

        try
        {
            var hwid = _settingsService.Settings.Hwid;

            var response = await _apiClient.GetMyDevices(hwid);

            // A null response or a null Devices list leaves both lists and the count unchanged,
            // and no message is shown.
            if (response?.Devices != null)
            {
                // Example: three devices with Blocked true, false, false give two active, one
                // blocked, and BlockedDevicesCount 1.
                var active = new ObservableCollection<DeviceInfoResponse>();
                var blocked = new ObservableCollection<DeviceInfoResponse>();

                foreach (var device in response.Devices)
                {
                    if (device.Blocked)
                        blocked.Add(device);
                    else
                        active.Add(device);
                }

                ActiveDevices = active;
                BlockedDevices = blocked;
                BlockedDevicesCount = blocked.Count;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка загрузки: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Удаление устройства. После успеха перезагружает список.
    /// </summary>
    [RelayCommand]
    private async Task DeleteDeviceAsync(DeviceInfoResponse device)
    {
        // A DeviceId of 0 is treated as no usable device, and the command returns silently.
        if (device == null || device.DeviceId == 0)
            return;

        // The current device can never be deleted here, but ToggleBlockDeviceAsync can block it
        // after an extra confirmation.
        if (device.IsCurrent)
        {
            MessageBox.Show("Нельзя удалить текущее устройство.", "ELTATOR",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Удалить устройство \"{device.Name}\"?\nЭто действие нельзя отменить.",
            "ELTATOR", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            var hwid = _settingsService.Settings.Hwid;
            // If the delete call throws, the reload is skipped and the catch shows the error.
            await _apiClient.DeleteDevice(hwid, device.DeviceId);
            await LoadDevicesAsync();
            StatusMessage = "Устройство удалено";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка: " + ex.Message;
        }
    }

    /// <summary>
    /// Блокировка/разблокировка. После успеха перезагружает список.
    /// </summary>
    [RelayCommand]
    private async Task ToggleBlockDeviceAsync(DeviceInfoResponse device)
    {
        if (device == null || device.DeviceId == 0)
            return;

        // The state is captured before any dialog or call. It chooses the dialog wording and the
        // success text, and the API receives its inverse.
        bool isBlocked = device.Blocked;

        // Blocking the current device needs two confirmations; unblocking it needs only the
        // general one.
        if (!isBlocked && device.IsCurrent)
        {
            var confirm = MessageBox.Show(
                "Это ваше текущее устройство! Вы уверены, что хотите его заблокировать?",
                "ELTATOR", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
        }

        var result = MessageBox.Show(
            $"{(isBlocked ? "Разблокировать" : "Заблокировать")} устройство \"{device.Name}\"?",
            "ELTATOR", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            var hwid = _settingsService.Settings.Hwid;
            await _apiClient.BlockDevice(hwid, device.DeviceId, !isBlocked);
            await LoadDevicesAsync();
            StatusMessage = isBlocked ? "Устройство разблокировано" : "Устройство заблокировано";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка: " + ex.Message;
        }
    }

    /// <summary>
    /// Установка лимита. После успеха перезагружает список.
    /// </summary>
    [RelayCommand]
    private async Task SetDeviceLimitAsync(DeviceInfoResponse device)
    {
        if (device == null || device.DeviceId == 0)
            return;

        // The prefill is formatted in the current culture, so 2.5 may show as "2,5". A limit of 0
        // or less is shown as "0".
        var currentLimit = device.LimitGb > 0 ? device.LimitGb.ToString("F1") : "0";
        var limitStr = InputDialog.Show(
            $"Установите лимит трафика для \"{device.Name}\" (ГБ):\n(0 = безлимит)",
            "ELTATOR — Лимит трафика",
            currentLimit);

        // A cancelled or blank dialog returns without a message.
        if (string.IsNullOrWhiteSpace(limitStr))
            return;

        // Commas become dots, so "2,5" parses as 2.5 under the invariant culture. Negative values
        // are rejected, and 0 is sent to mean no limit.
        if (!double.TryParse(limitStr.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var limitGb) || limitGb < 0)
        {
            StatusMessage = "Некорректное значение";
            return;
        }

        try
        {
            var hwid = _settingsService.Settings.Hwid;
            await _apiClient.SetDeviceLimit(hwid, device.DeviceId, limitGb);
            await LoadDevicesAsync();
            StatusMessage = limitGb > 0 ? $"Лимит установлен: {limitGb:F1} ГБ" : "Безлимитный доступ установлен";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка: " + ex.Message;
        }
    }

    /// <summary>
    /// Быстрый пресет лимита — принимает CommandParameter вида "ID:GB",
    /// например "5:0.5" или "5:5.0" (0 = безлимит).
    /// </summary>
    [RelayCommand]
    private async Task SetLimitPresetAsync(string param)
    {
        // Example: "5:0.5" gives device 5 and a 0.5 GB limit. Malformed input returns silently
        // with no dialog or message, and "5:0,5" fails to parse here because no comma replacement
        // is done.
        if (string.IsNullOrEmpty(param)) return;
        var parts = param.Split(':');
        if (parts.Length != 2) return;
        if (!int.TryParse(parts[0], out var deviceId)) return;
        if (!double.TryParse(parts[1], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var limitGb)) return;

        try
        {
            var hwid = _settingsService.Settings.Hwid;
            await _apiClient.SetDeviceLimit(hwid, deviceId, limitGb);
            await LoadDevicesAsync();
            StatusMessage = limitGb > 0 ? $"Лимит: {limitGb:F1} ГБ" : "Безлимит";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка: " + ex.Message;
        }
    }

    /// <summary>
    /// Переименование устройства. После успеха перезагружает список.
    /// </summary>
    [RelayCommand]
    private async Task RenameDeviceAsync(DeviceInfoResponse device)
    {
        if (device == null || device.DeviceId == 0)
            return;

        var newName = InputDialog.Show(
            "Новое имя для устройства:",
            "ELTATOR — Переименовать",
            device.Name);

        // Cancelled, empty or whitespace-only input leaves the name unchanged; otherwise the name
        // is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(newName))
            return;

        try
        {
            var hwid = _settingsService.Settings.Hwid;
            await _apiClient.RenameDevice(hwid, device.DeviceId, newName.Trim());
            await LoadDevicesAsync();
            StatusMessage = "Устройство переименовано";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка: " + ex.Message;
        }
    }

    [RelayCommand]
    private void CopyLink()
    {
        if (!string.IsNullOrEmpty(FriendLink))
            Clipboard.SetText(FriendLink);
    }

    /// <summary>
    /// Turns a server timestamp into Russian relative text. An empty value gives the "not
    /// connected" text, and an unparsable one is returned unchanged.
    /// </summary>
    public static string TimeAgo(string? timestamp)
    {
        if (string.IsNullOrEmpty(timestamp))
            return "не подключалось";

        // A timestamp without a zone is assumed to be UTC, and the result is kept in UTC so it can
        // be compared with UtcNow.
        if (!DateTime.TryParse(timestamp, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return timestamp;

        // Example: 90 minutes ago gives TotalMinutes 90, which fails the first two checks, and
        // TotalHours 1.5, which gives "1 ч назад". A future time gives a negative diff and returns
        // "только что".
        var diff = DateTime.UtcNow - dt;
        if (diff.TotalSeconds < 60) return "только что";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} мин назад";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ч назад";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} дн назад";
        // At seven days or more, the local date is shown instead.
        return dt.ToLocalTime().ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// Загружает BitmapImage из байтового массива PNG.
    /// </summary>
    private static BitmapImage LoadBitmapFromBytes(byte[] pngBytes)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(pngBytes))
        {
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            // OnLoad reads the whole stream during EndInit, which lets the using block dispose the
            // MemoryStream as soon as the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread, so it can be set
            // after an await without tying it to one dispatcher.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
