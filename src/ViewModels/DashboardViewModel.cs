/*
 * Connects the dashboard screen to the VPN engine, settings, API client and heartbeat service, and
 * keeps one set of bindable properties for connection state, mode, selected server, traffic and
 * session statistics. Engine events arrive through handlers that post their work to the WPF
 * dispatcher, and OnVpnStateChanged is what sets ConnectionState. Connect and disconnect each
 * allow only one run at a time, through _connectCts and _disconnectRequested. A counter also lets
 * a newer user action cancel a pending reconnect after a server change. A one-second timer shows
 * session time and adapter throughput, and a sixty-second timer polls the backend for remaining
 * traffic and pending friend requests.
 */
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly VpnEngine _vpnEngine;
    private readonly SettingsService _settingsService;
    private readonly ApiClient _apiClient;
    private readonly ConfigService _configService;
    private readonly HeartbeatService _heartbeatService;
    /// <summary>
    /// Started when a session becomes Connected and stopped on disconnect or error. Each tick
    /// updates the elapsed time and takes one throughput sample.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sessionTimer;
    /// <summary>
    /// Runs only while connected. The constructor's single RefreshTrafficAsync call covers the
    /// disconnected start.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _trafficRefreshTimer;
    /// <summary>
    /// Stored in UTC so that the tick handler's subtraction is not affected by local clock changes.
    /// </summary>
    private DateTime _sessionStartTime;
    /// <summary>
    /// Counters from the previous tick. Zero means there is no baseline yet, so the next sample
    /// only records values and reports no speed.
    /// </summary>
    private long _lastBytesReceived;
    private long _lastBytesSent;
    /// <summary>
    /// Cleared by ResetSpeedCounters, so the adapter is looked up again after a reconnect instead
    /// of reading a stale instance.
    /// </summary>
    private System.Net.NetworkInformation.NetworkInterface? _tunInterfaceCache;
    /// <summary>
    /// Non-null only while ConnectAsync is running. It blocks a second connect, lets
    /// DisconnectAsync cancel the attempt, and tells OnVpnStateChanged that ConnectAsync will start
    /// the heartbeat itself.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// True for the whole of DisconnectAsync. While it is set, ConnectAsync and
    /// ToggleConnectionAsync do nothing.
    /// </summary>
    private bool _disconnectRequested;

    /// <summary>
    /// Written only inside OnVpnStateChanged's dispatcher callback, so it follows the engine's
    /// reported state rather than this class's intentions.
    /// </summary>
    [ObservableProperty]
    private ConnectionState _connectionState = ConnectionState.Disconnected;

    [ObservableProperty]
    private ConnectionMode _connectionMode = ConnectionMode.Reality;

    [ObservableProperty]
    private bool _isMobileMode;

    [ObservableProperty]
    private double _remainingGb;

    [ObservableProperty]
    private double _totalGb;

    [ObservableProperty]
    private string _sessionTime = "00:00:00";

    [ObservableProperty]
    private double _downloadSpeed;

    [ObservableProperty]
    private double _uploadSpeed;

    [ObservableProperty]
    private long _sessionBytes;

    [ObservableProperty]
    private string _statusText = "Отключено";

    [ObservableProperty]
    private string _connectionProgress = string.Empty;

    [ObservableProperty]
    private bool _isConnecting;

    [ObservableProperty]
    private string _pingResult = string.Empty;

    [ObservableProperty]
    private bool _isPinging;

    [ObservableProperty]
    private int _ownerUserId;

    [ObservableProperty]
    private string _expiresAtText = string.Empty;

    [ObservableProperty]
    private bool _isSubscriptionExpired;

    [ObservableProperty]
    private bool _hasTraffic;

    [ObservableProperty]
    private string _modeLabel = string.Empty;

    [ObservableProperty]
    private bool _isAutoSwitching;

    [ObservableProperty]
    private bool _isRecovering;

    [ObservableProperty]
    private bool _hasLinkStatus;

    [ObservableProperty]
    private bool _isVpnRealityActive;

    [ObservableProperty]
    private bool _isBunkerActive;

    [ObservableProperty]
    private bool _isBunkerEnabled;

    [ObservableProperty]
    private bool _hasPendingFriend;

    [ObservableProperty]
    private string _pendingFriendId = string.Empty;

    /// <summary>
    /// Raised by OpenAbout in place of AboutRequested when a pending friend id is known, carrying
    /// that id.
    /// </summary>
    public event Action<string>? FriendSetupRequested;

    [ObservableProperty]
    private string _currentServerName = "Авто";

    [ObservableProperty]
    private bool _autoSelectServer = true;

    /// <summary>
    /// Set when turning off auto-select opens the picker. If that picker is then cancelled,
    /// OnServerPickerClosed turns auto-select back on.
    /// </summary>
    private bool _pickerOpenedFromAutoToggle;
    /// <summary>
    /// While true, copying the stored setting into AutoSelectServer does not re-save it and does
    /// not reopen the picker.
    /// </summary>
    private bool _syncingServerSettings;
    /// <summary>
    /// Each picker save and each connection toggle increments it. A reconnect that was started
    /// under an older value skips its connect step.
    /// </summary>
    private long _serverSelectionIntent;

    /// <summary>
    /// Runs on every change of AutoSelectServer, from the UI or from code, apart from the sync done
    /// in UpdateServerInfo.
    /// </summary>
    partial void OnAutoSelectServerChanged(bool value)
    {
        if (_syncingServerSettings)
            return;

        _settingsService.Settings.AutoSelectServer = value;
        _settingsService.Save();

        // Turning auto-select off only opens the picker. The manual choice is stored later by
        // whatever handles the picker.
        if (!value)
        {
            _pickerOpenedFromAutoToggle = true;
            ServerPickerRequested?.Invoke();
            return;
        }

        // Turning auto-select on clears the manual selection (index -1 and empty uid and name) so
        // that no stale choice shows up.
        _settingsService.Settings.SelectedServerIndex = -1;
        _settingsService.Settings.SelectedServerUid = string.Empty;
        _settingsService.Settings.SelectedServerName = string.Empty;
        _settingsService.Save();
        UpdateServerInfo();
    }

    public event Action? ServerPickerRequested;
    public event Action? ConnectDeviceRequested;
    public event Action? TelegramMedicineRequested;
    public event Action? SupportRequested;
    public event Action? AboutRequested;
    public event Action<string>? AlertRequested;

    public DashboardViewModel(
        VpnEngine vpnEngine,
        SettingsService settingsService,
        ApiClient apiClient,
        ConfigService configService,
        HeartbeatService heartbeatService,
        OAuthService? oauthService)
    {
        _vpnEngine = vpnEngine;
        _settingsService = settingsService;
        _apiClient = apiClient;
        _configService = configService;
        _heartbeatService = heartbeatService;

        _vpnEngine.StateChanged += OnVpnStateChanged;
        _vpnEngine.ModeSwitched += OnModeSwitched;
        _vpnEngine.ConnectionProgress += OnConnectionProgress;
        _vpnEngine.AlertRequested += msg => AlertRequested?.Invoke(msg);

        _sessionTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _sessionTimer.Tick += OnSessionTimerTick;

        _trafficRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        _trafficRefreshTimer.Tick += async (_, _) => await RefreshTrafficAsync();

        LoadSettings();
        _ = RefreshTrafficAsync();
    }

    /// <summary>
    /// Called once from the constructor. It copies the stored mode into the three mutually
    /// exclusive mode flags, then refreshes the labels.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _settingsService.Settings;
        RemainingGb = settings.RemainingGb;
        TotalGb = settings.TotalGb;
        ConnectionMode = settings.ConnectionMode;
        IsMobileMode = settings.ConnectionMode == ConnectionMode.Xhttp;
        IsVpnRealityActive = settings.ConnectionMode == ConnectionMode.Reality;
        IsBunkerActive = settings.ConnectionMode == ConnectionMode.Bunker;
        IsBunkerEnabled = settings.BunkerEnabled;
        UpdateModeLabel();
        LoadUserInfo();
        UpdateServerInfo();
    }

    /// <summary>
    /// Public, so it can be called again after account data changes. If ExpiresAt is empty, both
    /// the expiry text and the expired flag keep their previous values.
    /// </summary>
    public void LoadUserInfo()
    {
        var settings = _settingsService.Settings;
        OwnerUserId = settings.OwnerUserId;
        RemainingGb = settings.RemainingGb;
        TotalGb = settings.TotalGb;
        HasTraffic = settings.RemainingGb > 0;

        if (!string.IsNullOrEmpty(settings.ExpiresAt))
        {
            if (DateTime.TryParse(settings.ExpiresAt, out var expiresDate))
            {
                // The parsed date is compared with UTC now. For example, a stored date that is
                // yesterday sets IsSubscriptionExpired to true.
                IsSubscriptionExpired = expiresDate < DateTime.UtcNow;
                ExpiresAtText = expiresDate.ToString("dd.MM.yyyy");
            }
            else
            {
                // Text that cannot be parsed is shown as stored, and IsSubscriptionExpired keeps
                // its previous value.
                ExpiresAtText = settings.ExpiresAt;
            }
        }
    }

    /// <summary>
    /// The picker flag is read and cleared first, so it affects only the picker it was set for.
    /// </summary>
    public void OnServerPickerClosed(bool saved)
    {
        var openedFromAutoToggle = _pickerOpenedFromAutoToggle;
        _pickerOpenedFromAutoToggle = false;

        if (!saved)
        {
            // A cancelled picker that was opened by switching auto-select off restores
            // auto-select. That in turn clears the stored manual selection.
            if (openedFromAutoToggle)
                AutoSelectServer = true;

            UpdateServerInfo();
            return;
        }

        UpdateServerInfo();

        var intent = Interlocked.Increment(ref _serverSelectionIntent);
        // A live or pending connection is torn down and rebuilt on the new server. An idle or
        // failed one connects straight away. While Disconnecting, only the displayed name changes.
        if (ConnectionState == ConnectionState.Connected || ConnectionState == ConnectionState.Connecting)
        {
            _ = ReapplySelectedServerAsync(intent);
        }
        else if (ConnectionState == ConnectionState.Disconnected
                 || ConnectionState == ConnectionState.Error)
        {
            _ = ConnectAsync();
        }
    }

    /// <summary>
    /// The intent is checked after the disconnect completes. If the user pressed the toggle or
    /// saved another server in the meantime, the counter has moved on and this run stops without
    /// connecting.
    /// </summary>
    private async Task ReapplySelectedServerAsync(long intent)
    {
        try
        {
            await DisconnectAsync();
            if (intent != Volatile.Read(ref _serverSelectionIntent))
                return;
            await ConnectAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Reconnect after server change failed", ex);
        }
    }

    /// <summary>
    /// The flag is raised only around the assignment, so a real change of AutoSelectServer still
    /// triggers OnAutoSelectServerChanged afterwards.
    /// </summary>
    private void UpdateServerInfo()
    {
        var settings = _settingsService.Settings;

        _syncingServerSettings = true;
        try
        {
            AutoSelectServer = settings.AutoSelectServer;
        }
        finally
        {
            _syncingServerSettings = false;
        }

        // A connected session shows the engine's name for the server it actually uses. Otherwise
        // the name is derived from the stored choice.
        if (ConnectionState == ConnectionState.Connected)
        {
            CurrentServerName = _vpnEngine.SelectedServerDisplayName;
        }
        else
        {
            if (settings.AutoSelectServer)
                CurrentServerName = "Автоматический выбор";
            else if (!string.IsNullOrWhiteSpace(settings.SelectedServerName))
                CurrentServerName = settings.SelectedServerName;
            else if (!string.IsNullOrEmpty(settings.SelectedServerUid))
            {
                var uid = settings.SelectedServerUid;
                // The uid is mapped by prefix. For example, "reality_nl1" is shown as "Reality
                // nl1", and an unknown uid is shown unchanged.
                if (uid == "xhttp_default")
                    CurrentServerName = "XHTTP";
                else if (uid.StartsWith("submarine_"))
                    CurrentServerName = "Подводная лодка";
                else if (uid.StartsWith("reality_"))
                    CurrentServerName = uid.Replace("reality_", "Reality ");
                else
                    CurrentServerName = uid;
            }
            else
                CurrentServerName = "XHTTP (по умолчанию)";
        }

        UpdateModeLabel();
    }

    /// <summary>
    /// While connected or connecting, the label follows the live mode. Otherwise it comes from the
    /// auto-select flag or the stored selection, and an empty uid falls back to XHTTP.
    /// </summary>
    private void UpdateModeLabel()
    {
        if (ConnectionState == ConnectionState.Connected ||
            ConnectionState == ConnectionState.Connecting)
        {
            ModeLabel = ConnectionMode switch
            {
                ConnectionMode.Reality => "VPN Reality",
                ConnectionMode.Xhttp => "XHTTP",
                ConnectionMode.Bunker => "Бункер",
                ConnectionMode.Hysteria2 => "Hysteria2",
                ConnectionMode.Submarine or ConnectionMode.Submarine2 or ConnectionMode.SubmarineH3 => "Подводная лодка",
                _ => ""
            };
        }
        else if (AutoSelectServer)
        {
            ModeLabel = "Автовыбор";
        }
        else
        {
            var uid = _settingsService.Settings.SelectedServerUid;
            if (string.IsNullOrEmpty(uid) || uid == "xhttp_default")
                ModeLabel = "XHTTP";
            else if (uid.StartsWith("reality_"))
                ModeLabel = "VPN Reality";
            else
            {
                ModeLabel = _settingsService.Settings.ConnectionMode switch
                {
                    ConnectionMode.Submarine or ConnectionMode.Submarine2 or ConnectionMode.SubmarineH3 => "Подводная лодка",
                    ConnectionMode.Hysteria2 => "Hysteria2",
                    ConnectionMode.Bunker => "Бункер",
                    ConnectionMode.Reality => "VPN Reality",
                    _ => "XHTTP"
                };
            }
        }
    }

    /// <summary>
    /// Concurrent executions keep the button enabled during a long connect, so a second press can
    /// reach DisconnectAsync and cancel the attempt.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleConnectionAsync()
    {
        // The increment comes before the guards, so even an ignored press cancels a pending
        // reconnect after a server change.
        Interlocked.Increment(ref _serverSelectionIntent);

        if (_disconnectRequested || ConnectionState == ConnectionState.Disconnecting)
            return;

        // IsConnecting is also checked because the engine may not yet have reported Connecting
        // when the second press arrives.
        var isConnectingOrConnected = IsConnecting
                                      || ConnectionState is ConnectionState.Connecting or ConnectionState.Connected;

        if (isConnectingOrConnected)
        {
            await DisconnectAsync();
        }
        else if (ConnectionState == ConnectionState.Disconnected ||
                 ConnectionState == ConnectionState.Error)
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Runs one attempt at a time. The engine call is moved off the UI thread, and the session is
    /// treated as started only if the engine really ended up Connected and no cancel or disconnect
    /// happened in between.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_connectCts != null || _disconnectRequested)
            return;

        using var attempt = new CancellationTokenSource();
        _connectCts = attempt;

        try
        {
            IsConnecting = true;
            await Task.Run(() => _vpnEngine.ConnectAsync(attempt.Token));

            // A cancelled or failed connect returns here, and the timers and heartbeat are never
            // started.
            if (attempt.IsCancellationRequested || _disconnectRequested || _vpnEngine.State != ConnectionState.Connected)
                return;

            _sessionStartTime = DateTime.UtcNow;
            _sessionTimer.Start();
            _trafficRefreshTimer.Start();
            SessionBytes = 0;

            // The heartbeat only knows three modes. Hysteria2 and the Submarine modes are reported
            // as "xhttp".
            var mode = ConnectionMode switch
            {
                ConnectionMode.Reality => "reality",
                ConnectionMode.Xhttp => "xhttp",
                ConnectionMode.Bunker => "bunker",
                _ => "xhttp"
            };
            _heartbeatService.Start(mode, NetworkMonitorService.DetectNetworkType());
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from DisconnectAsync and is expected, so no error text is shown.
            return;
        }
        catch (Exception) when (attempt.IsCancellationRequested)
        {
            return;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("конфигурацию"))
        {
            // Messages about configuration are shown without the error prefix.
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = "Ошибка: " + ex.Message;
        }
        finally
        {
            // Cleared before the using block disposes the source, so a later DisconnectAsync
            // cannot cancel a disposed source.
            _connectCts = null;
            IsConnecting = false;
        }
    }

    /// <summary>
    /// The heartbeat stops before the engine is torn down, and the timers only after the engine
    /// call completes. If the engine throws, the timers keep running.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (_disconnectRequested)
            return;

        _disconnectRequested = true;

        try
        {
            // Cancelling the in-flight connect makes ConnectAsync end quietly instead of starting
            // a session after this disconnect.
            _connectCts?.Cancel();
            _heartbeatService.Stop();
            await Task.Run(() => _vpnEngine.DisconnectAsync());
            _sessionTimer.Stop();
            _trafficRefreshTimer.Stop();
        }
        catch (Exception ex)
        {
            StatusText = "Ошибка: " + ex.Message;
        }
        finally
        {
            // Reset even on failure, otherwise every later connect or disconnect would be refused.
            _disconnectRequested = false;
        }
    }

    /// <summary>
    /// The engine switch runs first. If it throws, the catch skips the flag, settings and heartbeat
    /// updates, so the UI keeps the previous mode. Pressing again in Bunker mode returns to XHTTP.
    /// </summary>
    [RelayCommand]
    private async Task ToggleBunkerAsync()
    {
        try
        {
            if (ConnectionMode == ConnectionMode.Bunker)
            {
                await Task.Run(() => _vpnEngine.SwitchModeAsync(ConnectionMode.Xhttp));
                ConnectionMode = ConnectionMode.Xhttp;
                IsMobileMode = true;
                IsBunkerActive = false;
                IsVpnRealityActive = false;
            }
            else
            {
                await Task.Run(() => _vpnEngine.SwitchModeAsync(ConnectionMode.Bunker));
                ConnectionMode = ConnectionMode.Bunker;
                IsMobileMode = false;
                IsBunkerActive = true;
                IsVpnRealityActive = false;
            }

            UpdateModeLabel();
            _settingsService.Settings.ConnectionMode = ConnectionMode;
            _settingsService.Save();

            _heartbeatService.UpdateMode(ConnectionMode == ConnectionMode.Bunker ? "bunker" : "xhttp");
        }
        catch (Exception ex)
        {
            StatusText = "Ошибка переключения: " + ex.Message;
        }
    }

    /// <summary>
    /// Works like ToggleBunkerAsync for Reality. Either outcome also clears IsBunkerActive, because
    /// the target mode is Reality or XHTTP and never Bunker.
    /// </summary>
    [RelayCommand]
    private async Task ToggleVpnRealityAsync()
    {
        try
        {
            if (ConnectionMode == ConnectionMode.Reality)
            {
                await Task.Run(() => _vpnEngine.SwitchModeAsync(ConnectionMode.Xhttp));
                ConnectionMode = ConnectionMode.Xhttp;
                IsMobileMode = true;
                IsVpnRealityActive = false;
            }
            else
            {
                await Task.Run(() => _vpnEngine.SwitchModeAsync(ConnectionMode.Reality));
                ConnectionMode = ConnectionMode.Reality;
                IsMobileMode = false;
                IsVpnRealityActive = true;
            }

            IsBunkerActive = false;
            UpdateModeLabel();
            _settingsService.Settings.ConnectionMode = ConnectionMode;
            _settingsService.Save();

            _heartbeatService.UpdateMode(ConnectionMode == ConnectionMode.Reality ? "reality" : "xhttp");
        }
        catch (Exception ex)
        {
            StatusText = "Ошибка переключения: " + ex.Message;
        }
    }

    /// <summary>
    /// The timers and heartbeat are stopped unconditionally, because DisconnectAsync may be skipped
    /// or may return early while another disconnect is running.
    /// </summary>
    public async Task StopForSignOutAsync()
    {
        _connectCts?.Cancel();
        _heartbeatService.Stop();
        _sessionTimer.Stop();
        _trafficRefreshTimer.Stop();

        if (ConnectionState != ConnectionState.Disconnected || IsConnecting)
            await DisconnectAsync();
    }

    [RelayCommand]
    private void OpenConnectDevice()
    {
        ConnectDeviceRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenTelegramMedicine()
    {
        TelegramMedicineRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenSupport()
    {
        SupportRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenAbout()
    {
        // A pending friend request takes over the About button until CheckPendingFriendsAsync
        // clears it.
        if (HasPendingFriend && !string.IsNullOrEmpty(PendingFriendId))
            FriendSetupRequested?.Invoke(PendingFriendId);
        else
            AboutRequested?.Invoke();
    }

    /// <summary>
    /// Engine events may arrive on background threads, so updates are posted to the dispatcher.
    /// When Application.Current is null, such as during shutdown, they are dropped.
    /// </summary>
    private void OnModeSwitched(ConnectionMode mode)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            ConnectionMode = mode;
            IsMobileMode = mode == ConnectionMode.Xhttp;
            IsVpnRealityActive = mode == ConnectionMode.Reality;
            IsBunkerActive = mode == ConnectionMode.Bunker;
            CurrentServerName = _vpnEngine.SelectedServerDisplayName;
            UpdateModeLabel();
        });
    }

    private void OnConnectionProgress(string message)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            ConnectionProgress = message);
    }

    /// <summary>
    /// This handler is what sets ConnectionState, and it also refreshes the server name, mode
    /// label, status text, timers and heartbeat to match.
    /// </summary>
    private void OnVpnStateChanged(ConnectionState state)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            ConnectionState = state;
            UpdateServerInfo();

            IsAutoSwitching = _vpnEngine.IsAutoSwitching;
            IsRecovering = _vpnEngine.IsInRecoveryMode;

            // Progress messages are kept only during Connecting and cleared for every other state.
            if (state != ConnectionState.Connecting)
                ConnectionProgress = string.Empty;

            if (state != ConnectionState.Connected)
                ResetSpeedCounters();

            // Auto-switching takes priority over recovery, and both take priority over the plain
            // state text.
            StatusText = IsAutoSwitching
                ? "Переключение..."
                : IsRecovering
                    ? "Восстановление связи..."
                    : state switch
                    {
                        ConnectionState.Connected => "Подключено",
                        ConnectionState.Connecting => "Подключение...",
                        ConnectionState.Disconnecting => "Отключение...",
                        ConnectionState.Disconnected => "Отключено",
                        ConnectionState.Error => "Ошибка подключения",
                        _ => "Неизвестно"
                    };

            // When the timer is not running, the engine has reached Connected without ConnectAsync
            // starting a session, for example after an automatic reconnect, so a fresh session is
            // started here.
            if (state == ConnectionState.Connected)
            {
                if (!_sessionTimer.IsEnabled)
                {
                    _sessionStartTime = DateTime.UtcNow;
                    ResetSpeedCounters();
                    _sessionTimer.Start();
                    _trafficRefreshTimer.Start();
                    // The heartbeat stopped with them; ConnectAsync starts its own.
                    if (_connectCts == null)
                        _heartbeatService.Start(ConnectionMode switch { ConnectionMode.Reality => "reality", ConnectionMode.Bunker => "bunker", _ => "xhttp" },
                            NetworkMonitorService.DetectNetworkType());
                }
            }
            else if (state == ConnectionState.Disconnected ||
                     state == ConnectionState.Error)
            {
                // Disconnecting keeps the timers running. Only the final Disconnected or Error
                // state stops them.
                _sessionTimer.Stop();
                _trafficRefreshTimer.Stop();
                _heartbeatService.Stop();
            }
        });
    }

    private void OnSessionTimerTick(object? sender, EventArgs e)
    {
        var elapsed = DateTime.UtcNow - _sessionStartTime;
        // Whole hours, so 25 hours of uptime reads "25:00:00".
        SessionTime = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
        // The timer interval is one second, so each byte delta below is roughly bytes per second.
        UpdateSpeedStats();
    }

    /// <summary>
    /// Speed is the change in the adapter's IPv4 counters between ticks. For example, 10,000 then
    /// 12,500 bytes received gives DownloadSpeed 2500. Math.Max keeps a counter reset from giving a
    /// negative value.
    /// </summary>
    private void UpdateSpeedStats()
    {
        if (ConnectionState != ConnectionState.Connected)
        {
            ResetSpeedCounters();
            return;
        }

        try
        {
            // The tunnel adapter is found by name once and cached. If it is not found, nothing is
            // cached and the lookup is retried on the next tick.
            _tunInterfaceCache ??= NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(ni => ni.Name == Tun2SocksManager.AdapterName);

            if (_tunInterfaceCache == null)
            {
                ResetSpeedCounters();
                return;
            }

            var stats = _tunInterfaceCache.GetIPv4Statistics();
            var bytesReceived = stats.BytesReceived;
            var bytesSent = stats.BytesSent;

            // The first sample after a reset only sets the baseline, so it does not report the
            // adapter's whole lifetime total as one second of traffic.
            if (_lastBytesReceived > 0)
            {
                DownloadSpeed = Math.Max(0, bytesReceived - _lastBytesReceived);
                UploadSpeed = Math.Max(0, bytesSent - _lastBytesSent);
            }

            _lastBytesReceived = bytesReceived;
            _lastBytesSent = bytesSent;
            // These are the adapter's cumulative counters, which replace the zero set by
            // ConnectAsync.
            SessionBytes = bytesReceived + bytesSent;
        }
        catch
        {
            // Any failure reading the adapter clears the cache and baseline, and the next tick
            // starts over.
            ResetSpeedCounters();
        }
    }

    private void ResetSpeedCounters()
    {
        _tunInterfaceCache = null;
        _lastBytesReceived = 0;
        _lastBytesSent = 0;
        DownloadSpeed = 0;
        UploadSpeed = 0;
    }

    /// <summary>
    /// Settings are captured before the network call and checked again afterwards. If the settings
    /// object was replaced, or the link, sign-out, owner or uuid changed during the await, the
    /// response is discarded.
    /// </summary>
    private async Task RefreshTrafficAsync()
    {
        try
        {
            var saved = _settingsService.Settings;
            if (!saved.IsLinked || saved.IsSignedOut)
                return;
            var owner = saved.OwnerUserId;
            var uuid = saved.Uuid;
            var hwid = saved.Hwid;

            var status = await _apiClient.CheckLinkStatus(hwid);
            if (!ReferenceEquals(saved, _settingsService.Settings) ||
                !saved.IsLinked || saved.IsSignedOut ||
                saved.OwnerUserId != owner || saved.Uuid != uuid)
                return;
            if (status?.Linked == true)
            {
                // A response that reports a different owner than the stored one is ignored
                // entirely, and pending friends are not checked.
                if (owner > 0 && status.OwnerUserId > 0 && status.OwnerUserId != owner)
                    return;

                _settingsService.UpdateTraffic(status.RemainingGb, status.TotalGb);
                _settingsService.UpdateUuidIfChanged(status.Uuid);
                RemainingGb = status.RemainingGb;
                TotalGb = status.TotalGb;
                HasTraffic = status.RemainingGb > 0;
            }

            // Skipped when the early guards return, but run even when the link status is missing
            // or unlinked.
            await CheckPendingFriendsAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the first pending request's id is kept. An empty or missing list clears the flag.
    /// Failures are ignored and leave the previous values unchanged.
    /// </summary>
    private async Task CheckPendingFriendsAsync()
    {
        try
        {
            var hwid = _settingsService.Settings.Hwid;
            var pending = await _apiClient.GetPendingFriends(hwid);
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                if (pending?.Pending != null && pending.Pending.Count > 0)
                {
                    HasPendingFriend = true;
                    PendingFriendId = pending.Pending[0].Id;
                }
                else
                {
                    HasPendingFriend = false;
                    PendingFriendId = string.Empty;
                }
            });
        }
        catch { }
    }
}
