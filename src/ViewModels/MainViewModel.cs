/*
 * Keeps the page shown in the main window and picks between the sign-in page and the account pages
 * from the saved settings: linked and not signed out. Account events from AuthViewModel and
 * AuthService, and links forwarded by another instance, land here and refresh the dashboard,
 * account and settings views. InitializeAsync runs after construction: it starts binding recovery,
 * refreshes link status and messages, then handles a link the app was started with. Sign-out stops
 * the dashboard's connection before the account is cleared.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.App.Helpers;
using ELTATOR.App.Views;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

/// <summary>The window's shell: the current page, navigation, sign-out and forwarded links.</summary>
public partial class MainViewModel : ObservableObject
{
    private const string ConnectLinkPrefix = "eltator://connect/";
    private readonly SettingsService _settingsService;
    private readonly AuthService _authService;
    private readonly ApiClient _apiClient;
    private readonly MessageService _messageService;

    public AuthViewModel AuthVm { get; }
    public DashboardViewModel DashboardVm { get; }
    public SubscriptionViewModel SubscriptionVm { get; }
    public DevicesViewModel DevicesVm { get; }
    public FriendsViewModel FriendsVm { get; }
    public SettingsViewModel SettingsVm { get; }

    [ObservableProperty] private object _currentPage;
    [ObservableProperty] private bool _isSignedIn;

    public MainViewModel(
        SettingsService settingsService,
        AuthService authService,
        ApiClient apiClient,
        MessageService messageService,
        AuthViewModel authVm,
        DashboardViewModel dashboardVm,
        SubscriptionViewModel subscriptionVm,
        DevicesViewModel devicesVm,
        FriendsViewModel friendsVm,
        SettingsViewModel settingsVm)
    {
        _settingsService = settingsService;
        _authService = authService;
        _apiClient = apiClient;
        _messageService = messageService;
        AuthVm = authVm;
        DashboardVm = dashboardVm;
        SubscriptionVm = subscriptionVm;
        DevicesVm = devicesVm;
        FriendsVm = friendsVm;
        SettingsVm = settingsVm;

        AuthVm.AccountUpdated += OnAccountUpdated;
        // Fire-and-forget: the sign-out and the new login run after the event handler returns.
        AuthVm.SwitchAccountRequested += provider => _ = SwitchAccountAsync(provider);
        // Both handlers go through OnUiThread, so pages and view models change on the dispatcher
        // thread.
        _authService.BindingRestored += () => OnUiThread(OnAccountUpdated);
        SingleInstanceHelper.MessageReceived += message => OnUiThread(() => _ = HandleUrlAsync(message));

        // The backing field is set first without a change notification, then ShowStartPage sets
        // the real page through the property.
        _currentPage = AuthVm;
        ShowStartPage();
    }

    private bool AccountActive => _settingsService.Settings.IsLinked && !_settingsService.Settings.IsSignedOut;

    /// <summary>
    /// InvokeAsync only queues the action; the caller does not wait, and nothing runs when there is
    /// no Application.
    /// </summary>
    private static void OnUiThread(Action action) => Application.Current?.Dispatcher.InvokeAsync(action);

    private void ShowStartPage()
    {
        IsSignedIn = AccountActive;
        CurrentPage = IsSignedIn ? DashboardVm : AuthVm;
    }

    public async Task InitializeAsync()
    {
        // An unlinked device that did not sign out asks the server for the binding it keeps, and
        // keeps asking in the background until it is found; otherwise this does nothing.
        _authService.StartBindingRecovery();

        await RefreshUserInfoAsync();
        await _messageService.RefreshAsync();

        // The pending link is cleared before it is handled, so it is handled only once.
        var url = App.PendingUrl;
        App.PendingUrl = null;
        if (!string.IsNullOrEmpty(url))
            await HandleUrlAsync(url);
    }

    public void OnWindowRestored()
    {
        // Both refreshes start without being awaited and run concurrently.
        _ = RefreshUserInfoAsync();
        _ = _messageService.RefreshAsync();
    }

    private async Task RefreshUserInfoAsync()
    {
        // The settings object is captured before the await so that ReferenceEquals below can tell
        // whether it was replaced.
        var saved = _settingsService.Settings;
        if (!AccountActive) return;
        try
        {
            var status = await _apiClient.CheckLinkStatus(saved.Hwid);
            // A sign-out during the request replaced the settings; the answer belongs to the old account.
            if (status?.Linked == true && ReferenceEquals(saved, _settingsService.Settings))
            {
                DashboardVm.HasLinkStatus = true;
                saved.ExpiresAt = status.ExpiresAt;
                _settingsService.UpdateTraffic(status.RemainingGb, status.TotalGb);
                _settingsService.UpdateUuidIfChanged(status.Uuid);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"User info refresh failed: {ex.Message}");
        }
        // The views reload even when the request failed or reported no link, using whatever the
        // settings hold.
        DashboardVm.LoadUserInfo();
        AuthVm.RefreshAccount();
    }

    private void OnAccountUpdated()
    {
        // Once an account is updated, background binding recovery stops.
        _authService.StopBindingRecovery();
        DashboardVm.LoadUserInfo();
        AuthVm.RefreshAccount();
        SettingsVm.RefreshServerSelection();
        DashboardVm.HasLinkStatus = AccountActive;
        // A method linked from Settings stays on Settings; only the sign-in page is left.
        if (ReferenceEquals(CurrentPage, AuthVm)) ShowStartPage();
        _ = _messageService.RefreshAsync();
    }

    /// <summary>eltator://connect/{token}: this device becomes a friend device of the token's owner.</summary>
    private async Task HandleUrlAsync(string url)
    {
        // The prefix test ignores case.
        if (!url.StartsWith(ConnectLinkPrefix, StringComparison.OrdinalIgnoreCase))
        {
            FileLogger.Warning("Unknown link ignored");
            return;
        }
        var token = url[ConnectLinkPrefix.Length..].Trim('/');
        try
        {
            await _apiClient.RedeemFriendTokenAsync(_settingsService.Settings.Hwid, token);
            // A restored binding raises BindingRestored, which shows the account.
            await _authService.TryRestoreBindingAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Connect link failed", ex);
            MessageBox.Show($"Не удалось подключить устройство: {ex.Message}", "ELTATOR",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The flag stays set for the whole sequence and is cleared in finally even if stopping the
        // connection throws.
        AuthVm.IsSigningOut = true;
        try
        {
            AuthVm.CancelAll();
            // The connection stops before SignOut clears the account.
            await DashboardVm.StopForSignOutAsync();
            _authService.SignOut();
            DashboardVm.HasLinkStatus = false;
            DashboardVm.LoadUserInfo();
            AuthVm.RefreshAccount();
            ShowStartPage();
        }
        finally
        {
            AuthVm.IsSigningOut = false;
        }
    }

    private async Task SwitchAccountAsync(string provider)
    {
        // Sign-out finishes fully before the new provider's login starts.
        await SignOutAsync();
        await AuthVm.StartLoginAsync(provider);
    }

    [RelayCommand]
    private void NavigateToDashboard()
    {
        // A payment on the Subscription page saved new traffic and expiry in the settings.
        if (Navigate(DashboardVm))
            DashboardVm.LoadUserInfo();
    }

    [RelayCommand]
    private void NavigateToSubscription()
    {
        if (Navigate(SubscriptionVm))
            SubscriptionVm.LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private void NavigateToDevices()
    {
        if (!Navigate(DevicesVm)) return;
        DevicesVm.LoadDevicesCommand.Execute(null);
        FriendsVm.LoadFriendsCommand.Execute(null);
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        if (!Navigate(SettingsVm)) return;
        SettingsVm.RefreshServerSelection();
        AuthVm.RefreshAccount();
    }

    /// <summary>The account pages need a signed-in account; the sign-in page stays otherwise.</summary>
    private bool Navigate(object page)
    {
        // Without an active account the page stays as it is and the result is false, so callers
        // skip their loads.
        if (!AccountActive) return false;
        CurrentPage = page;
        return true;
    }

    [RelayCommand]
    private void OpenInbox()
        => new InboxWindow(_messageService) { Owner = Application.Current?.MainWindow }.Show();
}
