using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using ELTATOR.App.ViewModels;
using ELTATOR.App.Views;
using ELTATOR.App.Helpers;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.App;

public partial class App : System.Windows.Application
{
    private static Mutex? _mutex;
    private bool _ownsAppInstance;
    private ServiceProvider? _serviceProvider;
    public static string? PendingUrl { get; set; }

    /// <summary>Глобальный DI-провайдер. Используется converter'ами и другими не-DI-классами.</summary>
    public IServiceProvider Services => _serviceProvider!;

    /// <summary>
    /// Because this is async void, an exception thrown after the first await reaches the
    /// DispatcherUnhandledException handler below rather than the caller. Anything thrown before
    /// the handlers are attached propagates out of OnStartup directly.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Bindings read and show numbers in the user's culture, as the dialogs do.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        FileLogger.Initialize();
        FileLogger.Log("=== ELTATOR Starting ===");
        FileLogger.Log($"APP_IDENTITY version={typeof(App).Assembly.GetName().Version} path={Environment.ProcessPath} elevated={AdminHelper.IsRunningAsAdmin()}");

        // The "is ... or ..." pattern applies to e.Args[0] only, so exactly one argument that
        // matches either flag selects this mode. It exits before the handlers, the mutex and the
        // services are set up, and _ownsAppInstance stays false, so OnExit skips all network
        // cleanup.
        if (e.Args.Length == 1 && e.Args[0] is "--register-launch-task" or "--unregister-launch-tasks")
        {
            var taskOk = e.Args[0] == "--register-launch-task"
                ? ElevatedLaunchService.EnsureRegistered()
                : ElevatedLaunchService.Unregister();
            // The exit code reports whether the task change succeeded: 0 on success, 1 on failure.
            Shutdown(taskOk ? 0 : 1);
            return;
        }

        // Global exception handlers — log unhandled crashes to startup.log
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            FileLogger.Error($"FATAL UnhandledException: {args.ExceptionObject}");
        DispatcherUnhandledException += (s, args) =>
        {
            FileLogger.Error($"UI DispatcherUnhandledException: {args.Exception}");
            // Marking the exception handled keeps the application running after a UI-thread
            // exception instead of terminating.
            args.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            FileLogger.Warning($"Task UnobservedTaskException: {args.Exception}");
            args.SetObserved();
        };

        // Capture eltator:// URL from args
        var url = e.Args.FirstOrDefault(a => a.StartsWith("eltator://", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(url)) FileLogger.Log($"Startup URL received");
        // "SHOW" is the message sent when no deep link is present. ForwardToPrimaryAndExit
        // compares against this exact string to log the kind.
        var forwardMessage = !string.IsNullOrEmpty(url) ? url : "SHOW";

        // ─── SINGLE INSTANCE: must be checked FIRST, before any elevation attempt ───
        // A secondary launch forwards to the running instance without a UAC prompt.
        if (SingleInstanceChannel.HasPrimaryInstance())
        {
            await ForwardToPrimaryAndExit(forwardMessage);
            return;
        }

        // No running primary — this is a genuine first launch, request elevation.
        if (!AdminHelper.IsRunningAsAdmin())
        {
            // Runs off the UI thread. When this returns true, the instance it started is expected
            // to answer over the single-instance channel.
            var ready = await Task.Run(ElevatedLaunchService.TryRequestLaunch);
            if (ready)
            {
                var timer = Stopwatch.StartNew();
                // The elapsed time is checked before each attempt, so the last attempt can start
                // just under 15 s and wait up to 500 ms more.
                while (timer.Elapsed < TimeSpan.FromSeconds(15))
                {
                    if (await SingleInstanceHelper.TrySignalExistingInstance(forwardMessage, 500))
                    {
                        FileLogger.Log("LAUNCH_TASK_READY");
                        Shutdown();
                        return;
                    }
                    await Task.Delay(150);
                }

                FileLogger.Warning("LAUNCH_TASK_NOT_READY");
                System.Windows.MessageBox.Show(
                    "ELTATOR запускается, но пока не отвечает. Повторно откройте окно через несколько секунд.",
                    "ELTATOR",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            FileLogger.Log("Not running as admin, requesting elevation...");
            // The original arguments are passed on, so a deep link or --minimized reaches the
            // elevated process.
            AdminHelper.RestartAsAdmin(args: e.Args);
            // If RestartAsAdmin returned, the user cancelled UAC — refuse to continue.
            FileLogger.Log("User cancelled UAC, showing error");
            System.Windows.MessageBox.Show(
                "ELTATOR требует прав администратора для работы VPN.\nНажмите правой кнопкой → «Запуск от имени администратора».",
                "ELTATOR",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Check for existing instance (mutex).
        // AbandonedMutexException occurs when a previous instance crashed/was killed;
        // in that case we treat this launch as the new primary instance.
        bool createdNew;
        try
        {
            // With initiallyOwned true, createdNew is false when another process already holds the
            // name. In that case the handle is still stored, and the secondary branch of OnExit
            // disposes it without releasing it.
            _mutex = new Mutex(true, "ELTATOR_SingleInstance_Mutex", out createdNew);
        }
        catch (AbandonedMutexException)
        {
            createdNew = true;
            FileLogger.Log("Recovered abandoned mutex from crashed instance");
        }

        if (!createdNew)
        {
            await ForwardToPrimaryAndExit(forwardMessage);
            return;
        }
        // Only set once the mutex is owned. Every earlier exit leaves it false, so OnExit does not
        // touch proxy, firewall or engine processes.
        _ownsAppInstance = true;
        await Task.Run(ElevatedLaunchService.EnsureRegistered);

        // Orphan cleanup: only kill engine processes spawned from our own
        // installation directory, so other VPN clients shipping binaries with
        // the same names stay alive.
        KillOrphanedProcesses();

        // Clean up stale proxy settings and firewall rules from a previous crash / forced kill.
        SystemProxyService.ForceCleanup();
        // The proxy reset runs on the UI thread, while firewall cleanup runs on a worker thread
        // and is awaited.
        await Task.Run(NetworkConfigurator.CleanupOrphanedFirewall);

        // Set pending URL BEFORE creating services
        PendingUrl = url;

        // Build DI container
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // Give VpnEngine access to the App mutex so GC-crash recovery and explicit
        // recovery paths can release/replace it correctly.
        _serviceProvider.GetRequiredService<VpnEngine>().AppMutex = _mutex;

        // Auto-migrate old registry-based autostart to Task Scheduler
        var autoStartService = _serviceProvider.GetRequiredService<AutoStartService>();
        // The returned task is discarded, so a failure surfaces only through the
        // UnobservedTaskException handler as a warning.
        _ = Task.Run(() => autoStartService.MigrateFromRegistry());

        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;

        // A deep link overrides --minimized, so the window is always shown when a URL was passed.
        if (e.Args.Contains("--minimized") && string.IsNullOrEmpty(url))
        {
            mainWindow.StartMinimized();
        }
        else
        {
            // Show splash as a separate window (NOT ShowDialog — that blocks MainWindow creation)
            var splash = new SplashWindow();
            // MainWindow is shown only when the splash closes. The handler is attached before Show
            // so that close cannot be missed.
            splash.Closed += (_, _) =>
            {
                mainWindow.Show();
                mainWindow.Activate();
            };
            splash.Show();
        }

        // Start listening for subsequent launches (URL deep-link, second-instance)
        SingleInstanceHelper.StartListening();

        // Initialize ViewModels (async — loads data from server)
        await _serviceProvider.GetRequiredService<MainViewModel>().InitializeAsync();

        // Start subscription expiry monitor + wire tray notifications
        var subscriptionMonitor = _serviceProvider.GetRequiredService<SubscriptionMonitor>();
        // The handler is attached before Start so notifications raised immediately are not lost.
        // Invoke blocks the raising thread until the balloon call finishes on the UI thread.
        subscriptionMonitor.TrayNotificationRequested += (title, message) =>
        {
            // Dispatch to UI thread (SubscriptionMonitor may fire from background)
            mainWindow.Dispatcher.Invoke(() => mainWindow.ShowTrayBalloon(title, message));
        };
        subscriptionMonitor.Start();

        // Diagnostics uploader and whitelist — best-effort. The whitelist cache is
        // loaded synchronously so the first connect can use it offline, then refreshed
        // in the background.
        try
        {
            _serviceProvider.GetRequiredService<LogUploadService>().Start();
            var whitelist = _serviceProvider.GetRequiredService<WhitelistService>();
            whitelist.LoadCache();
            // The try block catches only synchronous throws. A failure inside RefreshAsync after
            // its first await ends up at the UnobservedTaskException handler.
            _ = whitelist.RefreshAsync();
        }
        catch { /* never crash startup over diagnostics or the whitelist */ }

        FileLogger.Log("ELTATOR started successfully");
    }

    private async Task ForwardToPrimaryAndExit(string message)
    {
        // Waits up to 5 s for the primary instance to acknowledge.
        var forwarded = await SingleInstanceHelper.TrySignalExistingInstance(message, 5000);
        // Only the kind is logged, so the URL itself stays out of the log.
        FileLogger.Log($"INSTANCE_FORWARDED success={forwarded} kind={(message == "SHOW" ? "show" : "url")}");

        // Visual feedback for the user: if the primary instance didn't answer,
        // the click would otherwise look like a no-op.
        if (!forwarded)
        {
            System.Windows.MessageBox.Show(
                "ELTATOR уже запущен. Откройте его через значок в области уведомлений.",
                "ELTATOR",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        Shutdown();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Core services (shared across all future platforms)
        services.AddSingleton<HwidGenerator>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<AutoStartService>();
        services.AddSingleton<FriendService>();
        services.AddSingleton<SystemProxyService>();
        services.AddSingleton<ConfigService>();
        services.AddSingleton<XrayCoreManager>();
        services.AddSingleton<HysteriaManager>();
        services.AddSingleton<SubmarineManager>();
        services.AddSingleton<Tun2SocksManager>();
        services.AddSingleton<NetworkConfigurator>();
        services.AddSingleton<XrayConfigGenerator>();
        services.AddSingleton<HealthProbeService>();
        services.AddSingleton<RecoveryService>();
        services.AddSingleton<NetworkMonitorService>();
        services.AddSingleton<VpnEngine>();
        services.AddSingleton<OAuthService>();
        services.AddSingleton<HeartbeatService>();
        services.AddSingleton<InboxStore>();
        services.AddSingleton<MessageService>();
        services.AddSingleton<LogUploadService>();
        services.AddSingleton<WhitelistService>();
        services.AddSingleton<MtProtoService>();
        services.AddSingleton<BunkerService>();

        // ViewModels
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<AuthViewModel>();

        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<SubscriptionViewModel>();
        services.AddSingleton<DevicesViewModel>();
        services.AddSingleton<FriendsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        // Transient: each resolution creates a new picker, whereas every other registration here
        // is shared.
        services.AddTransient<ServerPickerViewModel>();
        services.AddSingleton<SubscriptionMonitor>();

        // Windows
        services.AddSingleton<MainWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FileLogger.Log("=== ELTATOR Shutting down ===");

        // A secondary instance never acquired the mutex, so it only disposes the handle. This
        // branch also covers the task-registration and elevation exits, where the handle is null.
        if (!_ownsAppInstance)
        {
            FileLogger.Log("Secondary instance exiting without network cleanup");
            try { _mutex?.Dispose(); } catch { }
            _mutex = null;
            base.OnExit(e);
            return;
        }

        // Stops accepting forwarded launches before the services they would reach are torn down.
        SingleInstanceHelper.StopListening();

        // Each step has its own try so one failure does not skip the rest. GetService and the null
        // checks allow for exits before the container was built, since ownership is set earlier.
        try { _serviceProvider?.GetService<AuthService>()?.StopBindingRecovery(); } catch { }
        try { _serviceProvider?.GetService<SubscriptionMonitor>()?.Stop(); } catch { }
        try { _serviceProvider?.GetService<HeartbeatService>()?.Dispose(); } catch { }
        try { _serviceProvider?.GetService<BunkerService>()?.Dispose(); } catch { }
        try { _serviceProvider?.GetService<OAuthService>()?.Dispose(); } catch { }

        // Restore the user's Windows proxy state so Internet Settings don't keep
        // pointing at a dead loopback listener. Best-effort — cleanup continues
        // even if the registry write fails.
        try { SystemProxyService.ForceCleanup(); } catch { }

        // Synchronous firewall cleanup (fire-and-forget didn't finish before process teardown,
        // leaving the RU rule alive in Windows after exit).
        try { _serviceProvider?.GetService<NetworkConfigurator>()?.CleanupSync(); } catch { }

        // Engine processes are killed after proxy and firewall settings are restored.
        KillOrphanedProcesses();

        try { _serviceProvider?.GetService<ApiClient>()?.Dispose(); } catch { }

        // Release the mutex LAST so a second instance can't race us through cleanup.
        try { _mutex?.ReleaseMutex(); } catch { }
        try { _mutex?.Dispose(); } catch { }
        _mutex = null;
        // Environment.Exit(0) below ends the process with code 0 regardless of the exit code set
        // on the application.
        base.OnExit(e);
        // Explicit exit: HTTP listener, AuthService, SettingsService timers all keep
        // the process alive otherwise.
        Environment.Exit(0);
    }

    /// <summary>
    /// Kill orphan engine processes left from a previous crashed/killed session.
    /// Strict rule: only targets processes whose MainModule.FileName is under our
    /// install directory.
    /// </summary>
    private static void KillOrphanedProcesses()
    {
        var appDir = AppContext.BaseDirectory;
        foreach (var procName in new[] { "xray", "tun2socks", "hysteria", "submarine" })
            ProcessHelper.KillOwnedByPath(procName, appDir);
    }
}
