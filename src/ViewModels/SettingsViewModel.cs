/*
 * Shows the server choice from the saved settings, either auto-select or the saved server's name,
 * and raises ServerPickerRequested for whoever subscribes; it also exposes the account's sign-in
 * methods and opens the log viewer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.App.Views;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;

    [ObservableProperty] private bool _autoSelectServer;
    [ObservableProperty] private string _serverName = string.Empty;

    /// <summary>The sign-in methods of the account and their link commands.</summary>
    public AuthViewModel AuthVm { get; }

    public event Action? ServerPickerRequested;

    public SettingsViewModel(SettingsService settingsService, AuthViewModel authViewModel)
    {
        _settingsService = settingsService;
        AuthVm = authViewModel;
        RefreshServerSelection();
    }

    /// <summary>
    /// This reads the settings again on each call. MainViewModel calls it after account changes and
    /// when navigating here. A blank saved name shows as not chosen.
    /// </summary>
    public void RefreshServerSelection()
    {
        var settings = _settingsService.Settings;
        AutoSelectServer = settings.AutoSelectServer;
        ServerName = settings.AutoSelectServer
            ? "Автоматический выбор"
            : string.IsNullOrWhiteSpace(settings.SelectedServerName) ? "Не выбран" : settings.SelectedServerName;
    }

    [RelayCommand]
    private void ChangeServer() => ServerPickerRequested?.Invoke();

    /// <summary>
    /// The log viewer receives this view model and is owned by the main window when one exists.
    /// </summary>
    [RelayCommand]
    private void OpenLogs() => new LogViewerWindow(this) { Owner = System.Windows.Application.Current?.MainWindow }.Show();
}
