/*
 * Runs the app's main window and its tray icon as a single unit, turning dashboard and settings
 * view-model events into dialogs, tray balloons and toasts. The constructor builds the tray menu,
 * shows the starting connection state and the command palette, then subscribes to view-model
 * events. Dashboard ConnectionState changes flow through UpdateTrayIcon, which sets the icon,
 * tooltip, menu items and one-shot notifications. Closing or hiding the window keeps the process
 * alive in the tray; only ExitApplication sets _isExiting so that OnClosing lets the close
 * through. Services are resolved lazily from the App container, and every caller checks for null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using ELTATOR.App.ViewModels;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Views
{
    public partial class MainWindow : Window
    {
        // Иконки трея — замороженные битмапы, загружаются один раз.
        private static readonly System.Windows.Media.Imaging.BitmapImage TrayOff = LoadIcon("tray_off.ico");
        private static readonly System.Windows.Media.Imaging.BitmapImage TrayConn = LoadIcon("tray_conn.ico");
        private static readonly System.Windows.Media.Imaging.BitmapImage TrayOn = LoadIcon("tray_on.ico");

        /// <summary>
        /// Builds a pack URI into the application's Assets/Icons resources; Freeze makes the bitmap
        /// immutable so the static instances can be shared and used from any thread.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadIcon(string name)
        {
            var img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/" + name));
            img.Freeze();
            return img;
        }

        private readonly MainViewModel _viewModel;
        private bool _isExiting;
        private MenuItem? _trayStatus, _trayConnect, _trayDisconnect;
        /// <summary>
        /// Starts as Disconnected, so the initial UpdateTrayIcon call in the constructor sees no
        /// change and shows no toast or balloon.
        /// </summary>
        private ConnectionState _lastNotifiedState = ConnectionState.Disconnected;

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            // H.NotifyIcon creates the icon when its window loads; a --minimized start never shows
            // the window, so it is created here.
            TrayIcon.ForceCreate(false);
            DataContext = viewModel;
            _viewModel = viewModel;

            // Must run before UpdateTrayIcon, which sets the visibility of the Connect and
            // Disconnect items this creates.
            SetupTrayContextMenu();
            // Shows only one of Connect and Disconnect before the first state change.
            UpdateTrayIcon(_viewModel.DashboardVm.ConnectionState);
            BuildPaletteActions();

            _viewModel.DashboardVm.PropertyChanged += OnDashboardPropertyChanged;
            _viewModel.DashboardVm.FriendSetupRequested += OnFriendSetupRequested;
            _viewModel.DashboardVm.ConnectDeviceRequested += OnConnectDeviceRequested;
            _viewModel.DashboardVm.TelegramMedicineRequested += OnTelegramMedicineRequested;
            _viewModel.DashboardVm.SupportRequested += OnSupportRequested;
            _viewModel.DashboardVm.AboutRequested += OnAboutRequested;
            // ShowAlertBalloon dispatches to the UI thread itself, so this handler may be raised
            // from any thread.
            _viewModel.DashboardVm.AlertRequested += msg => { ShowAlertBalloon(msg); };
            // Статус отправки логов — обратная связь в трее.
            var logUpload = GetService<LogUploadService>();
            if (logUpload != null)
                logUpload.UploadStatusChanged += (text, busy) => Dispatcher.Invoke(() => ShowTrayBalloon("ELTATOR", text));
            _viewModel.DashboardVm.ServerPickerRequested += OnDashboardServerPickerRequested;
            _viewModel.SettingsVm.ServerPickerRequested += OnServerPickerRequested;

            // Notifies the view model whenever the window returns to Normal, including a restore
            // from the taskbar.
            this.StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Normal)
                    _viewModel.OnWindowRestored();
            };
        }

        private void SetupTrayContextMenu()
        {
            // TryFindResource returns null for a missing style, and the menu then falls back to
            // the default look instead of throwing.
            var menuStyle = TryFindResource("NeonTrayMenu") as Style;
            var itemStyle = TryFindResource("NeonTrayMenuItem") as Style;
            var sepStyle = TryFindResource("NeonMenuSeparator") as Style;

            var menu = new ContextMenu { Style = menuStyle };

            // A disabled header line that UpdateTrayIcon rewrites with the current status text.
            _trayStatus = new MenuItem
            {
                Header = "ELTATOR — Отключено",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
                Style = itemStyle
            };

            MenuItem EntryItem(string header, RoutedEventHandler click)
            {
                var it = new MenuItem { Header = header, Style = itemStyle };
                it.Click += click;
                return it;
            }

            Separator Sep() => new Separator { Style = sepStyle };

            menu.Items.Add(_trayStatus);
            menu.Items.Add(Sep());
            menu.Items.Add(EntryItem("Показать", ShowWindow_Click));
            menu.Items.Add(EntryItem("Mini-режим", (_, _) => ToggleMiniMode()));
            // Connect and Disconnect both run the same toggle command; UpdateTrayIcon shows only
            // the one that fits the current state.
            _trayConnect = EntryItem("Подключить", TrayConnect_Click);
            menu.Items.Add(_trayConnect);
            _trayDisconnect = EntryItem("Отключить", TrayDisconnect_Click);
            menu.Items.Add(_trayDisconnect);
            menu.Items.Add(Sep());
            menu.Items.Add(EntryItem("Пополнить", TopUpClick));
            menu.Items.Add(Sep());
            menu.Items.Add(EntryItem("Выход", Exit_Click));

            TrayIcon.ContextMenu = menu;
        }

        /// <summary>
        /// Стартовое скрытое состояние: окно сразу уходит в трей без появления;
        /// иконка трея остаётся, открыть — по ней.
        /// </summary>
        public void StartMinimized()
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            Hide();
        }

        /// <summary>
        /// async void because it handles an event. If a service is missing or SetupFriend throws,
        /// the pending-friend flags stay set, and an exception produces an error message box.
        /// </summary>
        private async void OnFriendSetupRequested(string friendId)
        {
            var dialog = new FriendSetupDialog { Owner = this };
            dialog.ShowDialog();
            // Nothing is sent when the dialog closes without saving.
            if (dialog.Saved)
            {
                try
                {
                    var api = GetService<ApiClient>();
                    var settingsService = GetService<SettingsService>();
                    if (api != null && settingsService != null)
                    {
                        await api.SetupFriend(settingsService.Settings.Hwid, friendId, dialog.FriendName, dialog.LimitGb);
                        _viewModel.DashboardVm.HasPendingFriend = false;
                        _viewModel.DashboardVm.PendingFriendId = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Ошибка настройки: {ex.Message}", "ELTATOR", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OnConnectDeviceRequested()
        {
            var api = GetService<ApiClient>();
            var settingsService = GetService<SettingsService>();
            // Silently does nothing when the DI container cannot supply either service.
            if (api == null || settingsService == null) return;
            var dialog = new ConnectDeviceWindow(api, settingsService) { Owner = this };
            dialog.ShowDialog();
        }

        private void OnTelegramMedicineRequested()
        {
            var mtProto = GetService<MtProtoService>();
            if (mtProto == null) return;
            var dialog = new TelegramMedicineDialog(mtProto) { Owner = this };
            dialog.ShowDialog();
        }

        private void OnSupportRequested()
        {
            var api = GetService<ApiClient>();
            var settingsService = GetService<SettingsService>();
            if (api == null || settingsService == null) return;

            var dialog = new SupportDialog(api, settingsService) { Owner = this };
            dialog.ShowDialog();
        }

        private void OnAboutRequested()
        {
            var dialog = new AboutWindow { Owner = this };
            dialog.ShowDialog();
        }

        private void OnDashboardServerPickerRequested()
        {
            var picker = GetService<ServerPickerViewModel>();
            if (picker == null) return;
            // The picker gets the current connection state; a null or false dialog result is
            // passed on as false.
            bool isConnected = _viewModel.DashboardVm.ConnectionState == ConnectionState.Connected;
            var dialog = new ServerPickerWindow(picker, isConnected) { Owner = this };
            bool? result = dialog.ShowDialog();
            _viewModel.DashboardVm.OnServerPickerClosed(result == true);
            // Синхронизируем диалоговый список в Settings — иначе диалог и вкладка
            // показывают разные списки.
            _viewModel.SettingsVm.RefreshServerSelection();
        }

        private void OnServerPickerRequested()
        {
            // Settings and dashboard share one picker flow, so the Settings list is refreshed
            // after either of them opens it.
            OnDashboardServerPickerRequested();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            // Маленькое меню: поддержка, отправка логов и история отправок.
            var menuStyle = TryFindResource("NeonTrayMenu") as Style;
            var itemStyle = TryFindResource("NeonTrayMenuItem") as Style;
            // A new menu is built on every click and placed below the clicked button; setting
            // IsOpen shows it without a right-click.
            var menu = new ContextMenu { Style = menuStyle, PlacementTarget = sender as UIElement, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, };
            var supportItem = new MenuItem { Header = "Поддержка", Style = itemStyle };
            supportItem.Click += (_, __) => OnSupportRequested();
            menu.Items.Add(supportItem);
            var logsItem = new MenuItem { Header = "Отправить логи", Style = itemStyle };
            // The returned task is not awaited; SendLogsOnlyAsync catches upload failures itself.
            logsItem.Click += (_, __) => SendLogsOnlyAsync();
            menu.Items.Add(logsItem);
            var historyItem = new MenuItem { Header = "История отправки логов", Style = itemStyle };
            historyItem.Click += (_, __) => ShowLogUploadHistory();
            menu.Items.Add(historyItem);
            menu.IsOpen = true;
        }

        /// <summary>История последних отправок логов (локально).</summary>
        private void ShowLogUploadHistory()
        {
            var svc = GetService<LogUploadService>();
            var history = svc?.GetHistory();
            var box = new ListBox
            {
                Margin = new Thickness(14),
                MinWidth = 460,
                MaxHeight = 380,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.White
            };
            // A null history (no service) and an empty one both show the same placeholder line.
            if (history == null || history.Count == 0)
            {
                box.Items.Add("Отправок пока не было");
            }
            else
            {
                foreach (var entry in history)
                {
                    var mark = entry.Ok ? "✓" : "✗";
                    // Each line reads like "05.03  14:07:09    ✓    reason    size", with the mark
                    // taken from entry.Ok.
                    box.Items.Add($"{entry.At:dd.MM  HH:mm:ss}    {mark}    {entry.Reason}    {entry.SizeText}");
                }
            }
            var win = new Window
            {
                Title = "История отправки логов",
                Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = (TryFindResource("BackgroundBrush") as Brush) ?? Brushes.Black,
                Content = box
            };
            win.ShowDialog();
        }

        /// <summary>Только отправка логов, без фидбэка — аккуратный тост в трее.</summary>
        private async Task SendLogsOnlyAsync()
        {
            // Shows a balloon before and after the upload; a false result and an exception both
            // end in the failure message.
            var svc = GetService<LogUploadService>();
            if (svc == null) return;
            ShowTrayBalloon("ELTATOR", "Отправка логов…");
            try
            {
                bool ok = await svc.UploadManualAsync(null);
                ShowTrayBalloon("ELTATOR", ok ? "Логи отправлены ✓" : "Не удалось отправить логи");
            }
            catch { ShowTrayBalloon("ELTATOR", "Не удалось отправить логи"); }
        }

        /// <summary>
        /// Returns null instead of throwing when the current Application is not App or its Services
        /// are not yet set; every caller treats null as "do nothing".
        /// </summary>
        private static T? GetService<T>() where T : class
        {
            var app = App.Current as App;
            if (app == null) return null;
            var sp = app.Services;
            if (sp == null) return null;
            return sp.GetService<T>();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so a double-click on the title bar is not passed
            // to DragMove.
            if (e.ClickCount == 1) DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Hides instead of closing, so the window instance and the tray icon stay alive and can be
        /// shown again.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            ShowInTaskbar = false;
        }

        private void MiniButton_Click(object sender, RoutedEventArgs e) => ToggleMiniMode();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close not started by ExitApplication, such as Alt+F4, is cancelled and turned
            // into hiding to the tray.
            if (!_isExiting)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+K does not open the palette.
            // Escape is only taken while the palette is visible; all other keys go to the base
            // handler.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                TogglePalette();
                e.Handled = true;
            }
            else if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleMiniMode();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && PaletteOverlay.Visibility == Visibility.Visible)
            {
                HidePalette();
                e.Handled = true;
            }
            else base.OnPreviewKeyDown(e);
        }

        private sealed record PaletteItem(string Icon, string Title, Action Run)
        {
            /// <summary>
            /// WPF shows this text for list items that have no template, e.g. "⚡   Подключить /
            /// Отключить".
            /// </summary>
            public override string ToString() => $"{Icon}   {Title}";
        }

        private List<PaletteItem> _paletteActions = new();

        private void BuildPaletteActions()
        {
            // Rebuilt as a fresh list; RefreshPalette filters this list by title, so the order
            // here is the order shown.
            _paletteActions = new List<PaletteItem>
            {
                new("⚡", "Подключить / Отключить", () =>
                {
                    try { _viewModel.DashboardVm.ToggleConnectionCommand.Execute(null); } catch { }
                }),
                new("🌍", "Сменить сервер", OnDashboardServerPickerRequested),
                new("▭", "Mini-режим", ToggleMiniMode),
                new("💳", "Подписка", () => _viewModel.NavigateToSubscriptionCommand.Execute(null)),
                new("📱", "Устройства", () => _viewModel.NavigateToDevicesCommand.Execute(null)),
                new("⚙", "Настройки", () => _viewModel.NavigateToSettingsCommand.Execute(null)),
                new("✉", "Сообщения", () => _viewModel.OpenInboxCommand.Execute(null)),
                new("❓", "Поддержка", OnSupportRequested),
                new("⏻", "Выход из ELTATOR", ExitApplication),
            };
        }

        private void TogglePalette()
        {
            if (PaletteOverlay.Visibility == Visibility.Visible) { HidePalette(); return; }
            PaletteOverlay.Visibility = Visibility.Visible;
            // Clearing text that is already empty raises no TextChanged, so the list is also
            // refreshed explicitly right after.
            PaletteBox.Text = string.Empty;
            RefreshPalette(string.Empty);
            PaletteBox.Focus();
        }

        private void HidePalette() => PaletteOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Case-insensitive substring match on the trimmed query; for example "  Mini " becomes
        /// "mini" and matches only "Mini-режим". An empty query shows every action, and the first
        /// match is preselected.
        /// </summary>
        private void RefreshPalette(string query)
        {
            var q = query.Trim().ToLowerInvariant();
            var filtered = string.IsNullOrEmpty(q)
                ? _paletteActions
                : _paletteActions.Where(a => a.Title.ToLowerInvariant().Contains(q)).ToList();
            PaletteList.ItemsSource = filtered;
            if (filtered.Count > 0) PaletteList.SelectedIndex = 0;
        }

        private void RunPaletteSelection()
        {
            // Hides first so the overlay is already collapsed when the action runs, for example
            // when it opens a modal dialog or hides the window.
            if (PaletteList.SelectedItem is PaletteItem item)
            {
                HidePalette();
                item.Run();
            }
        }

        private void PaletteBox_TextChanged(object sender, TextChangedEventArgs e)
            => RefreshPalette(PaletteBox.Text);

        private void PaletteBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                RunPaletteSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Clamped movement: with nothing selected (index -1) Down selects item 0, and Down
                // on the last item or Up on the first leaves the selection where it is.
                if (PaletteList.Items.Count > 0)
                    PaletteList.SelectedIndex = Math.Min(PaletteList.SelectedIndex + 1, PaletteList.Items.Count - 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (PaletteList.Items.Count > 0)
                    PaletteList.SelectedIndex = Math.Max(PaletteList.SelectedIndex - 1, 0);
                e.Handled = true;
            }
        }

        private void PaletteList_MouseUp(object sender, MouseButtonEventArgs e) => RunPaletteSelection();

        private void PaletteOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals the overlay only when the backdrop itself is clicked, so
            // clicks on the palette box or list inside it do not close it.
            if (e.OriginalSource == PaletteOverlay) HidePalette();
        }

        private void PaletteBox_SwallowMouse(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Acts as a toggle: with a mini window open it closes it and restores the main window;
        /// otherwise it hides the main window and opens a new mini window that gets this method as
        /// a delegate.
        /// </summary>
        private void ToggleMiniMode()
        {
            if (_miniWindow != null)
            {
                _miniWindow.Close();
                _miniWindow = null;
                ShowAndActivate();
                return;
            }

            _miniWindow = new MiniWindow(_viewModel.DashboardVm, ToggleMiniMode);
            // Clears the field when the mini window closes on its own, so the next toggle opens a
            // new one instead of closing a dead window.
            _miniWindow.Closed += (_, _) => _miniWindow = null;

            Hide();
            ShowInTaskbar = false;
            _miniWindow.Show();
        }

        private void ExitApplication()
        {
            // Set before anything closes, so OnClosing stops cancelling; errors while closing the
            // mini window are ignored so shutdown still proceeds.
            _isExiting = true;
            try { _miniWindow?.Close(); } catch { }
            TrayIcon.Dispose();
            Application.Current.Shutdown();
        }

        private MiniWindow? _miniWindow;

        public void ShowTrayBalloon(string title, string message)
        {
            TrayIcon.ShowBalloonTip(title, message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        public void ShowAlertBalloon(string message)
        {
            // Dispatcher.Invoke runs synchronously on the UI thread, so callers on background
            // threads block until the balloon request is made.
            Dispatcher.Invoke(() => TrayIcon.ShowBalloonTip("ELTATOR", message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning));
        }

        private void OnDashboardPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DashboardViewModel.ConnectionState))
                UpdateTrayIcon(_viewModel.DashboardVm.ConnectionState);
        }

        /// <summary>
        /// Wrapped in Dispatcher.Invoke so it can be called from any thread. Connecting and
        /// Disconnecting share the TrayConn icon, and Error and Disconnected both use TrayOff but
        /// differ in text.
        /// </summary>
        private void UpdateTrayIcon(ConnectionState state)
        {
            Dispatcher.Invoke(() =>
            {
                var statusText = state switch
                {
                    ConnectionState.Connected => "Подключено",
                    ConnectionState.Connecting => "Подключение...",
                    ConnectionState.Disconnecting => "Отключение...",
                    ConnectionState.Error => "Ошибка",
                    _ => "Отключено"
                };
                TrayIcon.ToolTipText = $"ELTATOR — {statusText}";
                if (_trayStatus != null) _trayStatus.Header = $"ELTATOR — {statusText}";
                // Иконка в трее — цветной индикатор состояния
                TrayIcon.IconSource = state switch
                {
                    ConnectionState.Connected => TrayOn,
                    ConnectionState.Connecting => TrayConn,
                    ConnectionState.Disconnecting => TrayConn,
                    _ => TrayOff
                };
                // Only Connected shows Disconnect; every other state, Connecting and Error
                // included, shows Connect.
                bool connected = state == ConnectionState.Connected;
                if (_trayConnect != null) _trayConnect.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
                if (_trayDisconnect != null) _trayDisconnect.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

                // Тост о смене состояния подключения, кликом — отключает VPN.
                if (state != _lastNotifiedState)
                {
                    var prev = _lastNotifiedState;
                    _lastNotifiedState = state;
                    if (state == ConnectionState.Connected)
                    {
                        // The toast's click callback runs the toggle command, which turns the
                        // connection off from the toast; exceptions from it are ignored.
                        ToastWindow.ShowConnected(_viewModel.DashboardVm.CurrentServerName, () =>
                        {
                            try { _viewModel.DashboardVm.ToggleConnectionCommand.Execute(null); } catch { }
                        });
                    }
                    else if (state == ConnectionState.Disconnected && prev is ConnectionState.Connected or ConnectionState.Disconnecting)
                    {
                        // При отключении — только баллон в трее.
                        TrayIcon.ShowBalloonTip("ELTATOR", "⚪ VPN отключен",
                            Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                    }
                    else if (state == ConnectionState.Error)
                    {
                        // Error always shows this balloon when entered, whatever the previous
                        // state was.
                        TrayIcon.ShowBalloonTip("ELTATOR", "❌ Ошибка подключения",
                            Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error);
                    }
                }
            });
        }

        /// <summary>
        /// Restores from any hidden or minimized state; setting Normal can also raise StateChanged,
        /// which calls OnWindowRestored again.
        /// </summary>
        private void ShowAndActivate()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
            _viewModel.OnWindowRestored();
        }

        public void ShowAndNavigateToSubscription()
        {
            ShowAndActivate();
            _viewModel.NavigateToSubscriptionCommand.Execute(null);
        }

        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e) => ShowAndActivate();
        private void TrayIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e) => ShowAndActivate();
        private void ShowWindow_Click(object sender, RoutedEventArgs e) => ShowAndActivate();
        private void TopUpClick(object sender, RoutedEventArgs e) => ShowAndNavigateToSubscription();

        private void TrayConnect_Click(object sender, RoutedEventArgs e)
        {
            try { _viewModel.DashboardVm.ToggleConnectionCommand.Execute(null); } catch { }
        }

        private void TrayDisconnect_Click(object sender, RoutedEventArgs e)
        {
            try { _viewModel.DashboardVm.ToggleConnectionCommand.Execute(null); } catch { }
        }

        /// <summary>
        /// If ExitApplication throws, the application still shuts down, though the tray icon may
        /// then not have been disposed.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExitApplication();
            }
            catch
            {
                Application.Current.Shutdown();
            }
        }
    }
}
