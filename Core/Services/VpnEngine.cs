/*
 * Connects the tunnel in stages: it builds candidates from the loaded server config, starts a
 * candidate's engine on a fresh loopback port, waits for that port to answer, then starts
 * tun2socks on it, applies routes and hands the processes to the recovery watcher. Connect,
 * disconnect and restart all take one semaphore, so only one of them changes the processes at a
 * time. A failed connect runs StopAll before the state becomes Error, or Disconnected when
 * cancelled. When the watcher calls RecoverAsync, it reconnects in the mode that the last connect
 * was asked for.
 */
using System.Net;
using System.Net.Sockets;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>
/// Connects with the saved choice: a saved server in the saved mode, or with auto-select the
/// servers in the picker's order until one starts and answers; then tun2socks and the routes.
/// </summary>
public class VpnEngine
{
    /// <summary>
    /// Start receives the SOCKS port and the uplink interface name, which is null off Windows. It
    /// returns the engine it started, which the health probe and the recovery watcher are then
    /// given.
    /// </summary>
    private sealed record Candidate(string Name, string Uid, ConnectionMode Mode, string Host, Func<int, string?, EngineProcess> Start);

    private readonly SettingsService _settingsService;
    private readonly ConfigService _configService;
    private readonly XrayConfigGenerator _generator;
    private readonly XrayCoreManager _xray;
    private readonly HysteriaManager _hysteria;
    private readonly SubmarineManager _submarine;
    private readonly BunkerService _bunker;
    private readonly Tun2SocksManager _tun2Socks;
    private readonly NetworkConfigurator _network;
    private readonly HealthProbeService _health;
    private readonly RecoveryService _recovery;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so code holding the gate must not call ConnectAsync,
    /// DisconnectAsync or RestartAsync, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This is the mode ConnectCoreAsync was asked for, such as Auto, and not the mode of the
    /// candidate that connected; RecoverAsync reconnects with it.
    /// </summary>
    private ConnectionMode _mode;

    public VpnEngine(SettingsService settingsService, ConfigService configService, XrayConfigGenerator generator,
        XrayCoreManager xray, HysteriaManager hysteria, SubmarineManager submarine, BunkerService bunker,
        Tun2SocksManager tun2Socks, NetworkConfigurator network, HealthProbeService health, RecoveryService recovery)
    {
        _settingsService = settingsService;
        _configService = configService;
        _generator = generator;
        _xray = xray;
        _hysteria = hysteria;
        _submarine = submarine;
        _bunker = bunker;
        _tun2Socks = tun2Socks;
        _network = network;
        _health = health;
        _recovery = recovery;
    }

    public ConnectionState State { get; private set; }
    public event Action<ConnectionState>? StateChanged;
    /// <summary>The mode in use, raised on each connect that succeeds, before Connected.</summary>
    public event Action<ConnectionMode>? ModeSwitched;
    public event Action<string>? ConnectionProgress;
    public event Action<string>? AlertRequested;
    public string SelectedServerDisplayName { get; private set; } = string.Empty;
    /// <summary>A candidate failed and the next one is being tried.</summary>
    public bool IsAutoSwitching { get; private set; }
    public bool IsInRecoveryMode => _recovery.IsInRecoveryMode;
    /// <summary>The app's single-instance mutex, held here for the app's lifetime.</summary>
    public Mutex? AppMutex { get; set; }

    /// <summary>Ends in Connected, or in Error with the failure thrown; a failed attempt leaves nothing running.</summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        // The wait is outside the try, so a cancel while waiting throws without taking the gate
        // and without a Release.
        await _gate.WaitAsync(ct);
        try
        {
            // A connect while already connected does nothing; from Error or Disconnected it
            // connects again.
            if (State != ConnectionState.Connected)
                await ConnectCoreAsync(_settingsService.Settings.ConnectionMode, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        // There is no token here, so a disconnect always waits for any connect in progress to
        // finish before it runs.
        await _gate.WaitAsync();
        try
        {
            if (State == ConnectionState.Disconnected) return;
            SetState(ConnectionState.Disconnecting);
            StopAll();
            SetState(ConnectionState.Disconnected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reconnects in <paramref name="mode"/> when connected; otherwise the next connect reads the saved mode.</summary>
    public Task SwitchModeAsync(ConnectionMode mode) => RestartAsync(mode);

    private async Task RestartAsync(ConnectionMode mode)
    {
        await _gate.WaitAsync();
        try
        {
            // When not Connected this returns at once and the passed mode is dropped.
            if (State != ConnectionState.Connected) return;
            StopAll();
            // The restart can't be cancelled, so a failure here always ends in Error and never in
            // Disconnected.
            await ConnectCoreAsync(mode, CancellationToken.None);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RecoverAsync()
    {
        try
        {
            // If a disconnect got the gate first, the state is no longer Connected and this
            // returns without reconnecting.
            await RestartAsync(_mode);
        }
        catch (Exception ex)
        {
            AlertRequested?.Invoke("Соединение потеряно: " + ex.Message);
            // The alert is raised and the exception is still passed on to the watcher's call.
            throw;
        }
    }

    private async Task ConnectCoreAsync(ConnectionMode mode, CancellationToken ct)
    {
        // The mode is stored before anything can fail, so it records the latest attempt even when
        // that attempt ends in Error.
        _mode = mode;
        IsAutoSwitching = false;
        SetState(ConnectionState.Connecting);
        Candidate used;
        try
        {
            ConnectionProgress?.Invoke("Загрузка конфигурации...");
            var candidates = Choose(await _configService.LoadConfigAsync(), mode);
            if (candidates.Count == 0) throw new InvalidOperationException("Нет серверов в конфигурации");
            // The loop has no bound; it ends by break or by an exception. With 3 candidates,
            // failures at i=0 and i=1 pass the filter and the next one is tried. A failure at i=2
            // fails the filter (3 < 3 is false), as does any failure after cancellation, and goes
            // to the outer catch.
            for (var i = 0; ; i++)
            {
                try
                {
                    await StartAsync(candidates[i], ct);
                    used = candidates[i];
                    break;
                }
                catch (Exception ex) when (i + 1 < candidates.Count && !ct.IsCancellationRequested)
                {
                    FileLogger.Warning($"{candidates[i].Name} failed: {ex.Message}");
                    // This clears whatever the failed candidate left (watcher, routes, tun2socks,
                    // engines) before the next one starts on a new port.
                    StopAll();
                    IsAutoSwitching = true;
                    // Connecting is raised again so listeners see it now with IsAutoSwitching set.
                    SetState(ConnectionState.Connecting);
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error("Connect failed", ex);
            StopAll();
            IsAutoSwitching = false;
            // A cancelled connect ends as Disconnected and any other failure as Error; in both
            // cases the exception is rethrown.
            SetState(ct.IsCancellationRequested ? ConnectionState.Disconnected : ConnectionState.Error);
            throw;
        }

        // used is always assigned here, because the loop leaves only through break or an
        // exception.
        IsAutoSwitching = false;
        SelectedServerDisplayName = used.Name;
        // This reports the mode of the candidate that connected, e.g. Hysteria2 when Auto was
        // asked.
        ModeSwitched?.Invoke(used.Mode);
        FileLogger.Log($"Connected: {used.Name} ({used.Mode})");
        SetState(ConnectionState.Connected);
    }

    private async Task StartAsync(Candidate candidate, CancellationToken ct)
    {
        ConnectionProgress?.Invoke($"Подключение: {candidate.Name}");
        // Each attempt gets its own port; the engine's SOCKS listener and tun2socks both use it.
        var port = FreePort();
        // The uplink lookup runs only on Windows. The Hysteria2 and Submarine starters ignore the
        // uplink.
        var engine = candidate.Start(port, OperatingSystem.IsWindows() ? NetworkConfigurator.FindUplink()?.Name : null);
        // A false result becomes an exception so that ConnectCoreAsync's loop can move on to the
        // next candidate.
        if (!await _health.WaitForPortAsync(port, engine, ct))
            throw new InvalidOperationException($"{candidate.Name}: подключение не отвечает");
        ConnectionProgress?.Invoke("Запуск адаптера...");
        await _tun2Socks.StartAsync(port, ct);
        ConnectionProgress?.Invoke("Настройка маршрутов...");
        // Routes get the candidate's Host: the Domain for Submarine and the dial address for
        // Hysteria2.
        await _network.ApplyAsync(candidate.Host);
        // Watching starts only after every step has succeeded; StopAll's Unwatch undoes it.
        _recovery.Watch(RecoverAsync, engine, _tun2Socks);
    }

    /// <summary>
    /// Bunker mode returns only Bunker candidates and ignores the saved server and auto-select.
    /// Otherwise it uses the saved server alone when it applies, or else every non-Bunker candidate
    /// with the asked kind first. OrderBy is stable, so each group keeps the picker's order.
    /// Example: Reality asked over [Hy, Re1, Sub, Re2] gives [Re1, Re2, Hy, Sub].
    /// </summary>
    private List<Candidate> Choose(ServerConfig config, ConnectionMode mode)
    {
        var all = Candidates(config);
        if (mode == ConnectionMode.Bunker)
            return all.Where(c => c.Mode == ConnectionMode.Bunker).ToList();
        var settings = _settingsService.Settings;
        if (!settings.AutoSelectServer)
        {
            var saved = all.FirstOrDefault(c => c.Uid == settings.SelectedServerUid);
            // Auto fits any saved server, and a saved SubmarineH3 server fits an asked Submarine.
            // A saved uid missing from the config, or a mode that doesn't fit, falls through to
            // the auto list.
            if (saved != null && (mode == ConnectionMode.Auto || SameKind(saved.Mode, mode)))
                return [saved];
        }
        // Auto: the asked mode's servers first, then the rest, each in the picker's order.
        return all.Where(c => c.Mode != ConnectionMode.Bunker)
            .OrderBy(c => mode != ConnectionMode.Auto && SameKind(c.Mode, mode) ? 0 : 1).ToList();
    }

    /// <summary>Every server in the picker's order, with the picker's uids, each section from the picker's source.</summary>
    private List<Candidate> Candidates(ServerConfig config)
    {
        var uuid = _settingsService.Settings.Uuid;
        var source = config.AllServers;
        // A missing Transport counts as "reality" and a missing ServerType as "vpn"; a null type
        // skips the type test.
        bool Is(ServerEntry s, string transport, string? type = null)
            => (s.Transport ?? "reality").Equals(transport, StringComparison.OrdinalIgnoreCase)
               && (type == null || (s.ServerType ?? "vpn").Equals(type, StringComparison.OrdinalIgnoreCase));
        Candidate Xray(ServerEntry s, string uid, ConnectionMode mode)
            => new(s.Name, uid, mode, s.Host, (port, uplink) => { _xray.Start(_generator.Generate(s, uuid, port, uplink)); return _xray; });

        var list = new List<Candidate>();
        var hysteria = source.Where(s => Is(s, "hysteria2")).ToList();
        // RealityServers is searched for Hysteria2 only when AllServers has none.
        if (hysteria.Count == 0) hysteria = config.RealityServers.Where(s => Is(s, "hysteria2")).ToList();
        var reality = source.Where(s => Is(s, "reality", "vpn")).ToList();
        // The fallback takes every RealityServers entry that isn't hysteria2, whatever its
        // transport or type.
        if (reality.Count == 0) reality = config.RealityServers.Where(s => !Is(s, "hysteria2")).ToList();
        // The resulting order is Hysteria2, Reality vpn, Submarine, Reality x5, XHTTP, Bunker. A
        // missing Uid becomes a prefix plus Host, e.g. "hy_" + Host.
        list.AddRange(hysteria.Select(s => new Candidate(s.Name, s.Uid ?? "hy_" + s.Host,
            ConnectionMode.Hysteria2, XrayConfigGenerator.GetHysteriaDialAddress(s), (port, _) => { _hysteria.Start(s, port); return _hysteria; })));
        list.AddRange(reality.Select(s => Xray(s, s.Uid ?? "reality_" + s.Host, ConnectionMode.Reality)));
        // The Submarine uid is always prefixed, even when Uid is set, and an H3 server gets the
        // SubmarineH3 mode.
        list.AddRange(config.SubmarineServers.Select(s => new Candidate(s.Name, "submarine_" + s.Uid,
            s.H3 ? ConnectionMode.SubmarineH3 : ConnectionMode.Submarine, s.Domain,
            (port, _) => { _submarine.Start(s, uuid, port, s.H3); return _submarine; })));
        // Reality servers of type x5 come only from AllServers and take the same Reality mode and
        // uid form as the vpn ones.
        list.AddRange(source.Where(s => Is(s, "reality", "x5")).Select(s => Xray(s, s.Uid ?? "reality_" + s.Host, ConnectionMode.Reality)));
        var xhttp = source.Where(s => Is(s, "xhttp")).Select(s => Xray(s, s.Uid ?? "xhttp_" + s.Host, ConnectionMode.Xhttp)).ToList();
        // The built-in XHTTP entry from config.Xhttp is added only when AllServers has no xhttp
        // server and a domain is set.
        if (xhttp.Count == 0 && !string.IsNullOrEmpty(config.Xhttp.Domain))
            xhttp.Add(Xray(new ServerEntry { Name = "XHTTP", Host = config.Xhttp.Domain, Port = config.Xhttp.Port, Transport = "xhttp", Path = config.Xhttp.Path },
                "xhttp_default", ConnectionMode.Xhttp));
        list.AddRange(xhttp);
        // There is at most one Bunker candidate, with a fixed uid, placed last.
        if (config.Bunker is { } bunker)
            list.Add(new Candidate(bunker.Name, "bunker_vk", ConnectionMode.Bunker, bunker.Host,
                (port, uplink) => { _bunker.Start(bunker, uuid, port, uplink); return _bunker; }));
        return list;
    }

    /// <summary>
    /// Submarine, Submarine2 and SubmarineH3 count as one kind; every other mode matches only
    /// itself.
    /// </summary>
    private static bool SameKind(ConnectionMode a, ConnectionMode b)
        => a == b || (IsSubmarine(a) && IsSubmarine(b));

    private static bool IsSubmarine(ConnectionMode m)
        => m is ConnectionMode.Submarine or ConnectionMode.Submarine2 or ConnectionMode.SubmarineH3;

    /// <summary>
    /// Order: watcher off, routes cleaned, tun2socks stopped, then every engine, not only the one
    /// in use.
    /// </summary>
    private void StopAll()
    {
        _recovery.Unwatch();
        _network.CleanupSync();
        _tun2Socks.Stop();
        _xray.Stop();
        _hysteria.Stop();
        _submarine.Stop();
        _bunker.Stop();
    }

    private void SetState(ConnectionState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port; the listener stops at once so the engine can
    /// bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
