/*
 * Builds the grouped server list for a server-picker dialog and saves the user's choice to
 * settings. LoadServersAsync reloads the config and fills Servers with header rows followed by
 * their entries. It then probes every pingable entry over TCP at the same time and re-selects the
 * saved server. CanSaveSelection and the two change hooks keep automatic and manual selection
 * mutually exclusive. SaveSelection writes the choice and the connection mode derived from it
 * through SettingsService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public partial class ServerPickerViewModel : ObservableObject
{
    private readonly ConfigService _configService;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Turning this on clears SelectedIndex through OnAutoSelectChanged.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveSelection))] private bool _autoSelect;
    /// <summary>
    /// While true, CanSaveSelection is false and OnSelectedIndexChanged does not switch AutoSelect
    /// off.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveSelection))] private bool _isLoading;
    /// <summary>
    /// -1 means nothing is chosen; otherwise it indexes Servers, which also contains header rows.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveSelection))] private int _selectedIndex = -1;
    [ObservableProperty] private string _loadError = string.Empty;

    /// <summary>
    /// Header rows are never a valid manual choice. For example, index 0 is usually a header, so
    /// picking it leaves this false unless AutoSelect is on.
    /// </summary>
    public bool CanSaveSelection
        => !IsLoading && (AutoSelect || (SelectedIndex >= 0 && SelectedIndex < Servers.Count && !Servers[SelectedIndex].IsHeader));

    public ObservableCollection<ServerItem> Servers { get; } = new();

    public ServerPickerViewModel(ConfigService configService, SettingsService settingsService)
    {
        _configService = configService;
        _settingsService = settingsService;
        // Assigns the backing field directly, so no change notification or OnAutoSelectChanged
        // hook runs during construction.
        _autoSelect = settingsService.Settings.AutoSelectServer;
    }

    [RelayCommand]
    public async Task LoadServersAsync()
    {
        IsLoading = true;
        AutoSelect  = _settingsService.Settings.AutoSelectServer;
        // Reset before the list is cleared so the index never points past the emptied collection.
        SelectedIndex = -1;
        Servers.Clear();
        LoadError = string.Empty;

        try
        {
            // Cache is dropped first so every load reads fresh config rather than a cached copy.
            _configService.InvalidateCache();
            var cfg = await _configService.LoadConfigAsync();

            // ── Hysteria2 ────────────────────────────────────────────────────
            var allServers = cfg.AllServers.Count > 0 ? cfg.AllServers : null;
            // If AllServers is empty or has no hysteria2 entries, the list falls back to
            // RealityServers filtered the same way.
            var hysteriaServers = allServers?.Where(s => (s.Transport ?? "").Equals("hysteria2", StringComparison.OrdinalIgnoreCase)).ToList();
            if (hysteriaServers == null || hysteriaServers.Count == 0)
                hysteriaServers = cfg.RealityServers.Where(s => (s.Transport ?? "").Equals("hysteria2", StringComparison.OrdinalIgnoreCase)).ToList();
            if (hysteriaServers.Count > 0)
            {
                // Header rows carry only a name; the ping step and CanSaveSelection both skip
                // them.
                Servers.Add(new ServerItem { Name = "Hysteria2", IsHeader = true });
                foreach (var hs in hysteriaServers)
                    Servers.Add(new ServerItem
                    {
                        Name = hs.Name,
                        Host = XrayConfigGenerator.GetHysteriaDialAddress(hs),
                        Port = hs.Port,
                        Uid = hs.Uid ?? "hy_" + hs.Host,
                        IsHysteria = true,
                        IsReality = true
                    });
            }

            // ── VPN Reality ──────────────────────────────────────────────────
            // A missing Transport counts as reality and a missing ServerType as vpn.
            var realityServers = allServers?.Where(s =>
                (s.Transport ?? "reality").Equals("reality", StringComparison.OrdinalIgnoreCase) &&
                (s.ServerType ?? "vpn").Equals("vpn", StringComparison.OrdinalIgnoreCase)).ToList();
            // The fallback takes every RealityServers entry that is not hysteria2, without
            // checking ServerType.
            if (realityServers == null || realityServers.Count == 0)
                realityServers = cfg.RealityServers.Where(s => !(s.Transport ?? "").Equals("hysteria2", StringComparison.OrdinalIgnoreCase)).ToList();
            if (realityServers.Count > 0)
            {
                Servers.Add(new ServerItem { Name = "VPN Reality", IsHeader = true });
                foreach (var rs in realityServers)
                    Servers.Add(new ServerItem
                    {
                        Name = rs.Name,
                        Host = rs.Host,
                        Port = rs.Port,
                        Uid = rs.Uid ?? "reality_" + rs.Host,
                        IsReality = true
                    });
            }

            // Submarine entries start as reachable but are not excluded from the ping pass below,
            // so the probe result on port 443 overwrites that.
            if (cfg.SubmarineServers != null && cfg.SubmarineServers.Count > 0)
            {
                Servers.Add(new ServerItem { Name = "Подводная лодка", IsHeader = true });
                foreach (var ss in cfg.SubmarineServers)
                    Servers.Add(new ServerItem
                    {
                        Name = ss.Name,
                        Host = ss.Domain,
                        Port = 443,
                        Uid = "submarine_" + ss.Uid,
                        IsSubmarine = true,
                        SubmarineH3 = ss.H3,
                        IsReachable = true,
                        PingText = ""
                    });
            }

            // Same transport rule as the reality group, but ServerType must be x5. There is no
            // RealityServers fallback, and missing Uids get the same "reality_" prefix.
            var x5Servers = allServers?.Where(s =>
                (s.Transport ?? "reality").Equals("reality", StringComparison.OrdinalIgnoreCase) &&
                (s.ServerType ?? "vpn").Equals("x5", StringComparison.OrdinalIgnoreCase)).ToList();
            if (x5Servers != null && x5Servers.Count > 0)
            {
                Servers.Add(new ServerItem { Name = "Мобильные", IsHeader = true });
                foreach (var xs in x5Servers)
                    Servers.Add(new ServerItem
                    {
                        Name = xs.Name,
                        Host = xs.Host,
                        Port = xs.Port,
                        Uid = xs.Uid ?? "reality_" + xs.Host,
                        IsReality = true
                    });
            }

            var xhttpServers = allServers?.Where(s =>
                (s.Transport ?? "").Equals("xhttp", StringComparison.OrdinalIgnoreCase)).ToList();
            // Config entries take precedence; the single default entry from cfg.Xhttp is used only
            // when AllServers yields no xhttp servers.
            if (xhttpServers != null && xhttpServers.Count > 0)
            {
                Servers.Add(new ServerItem { Name = "XHTTP", IsHeader = true });
                foreach (var xs in xhttpServers)
                    Servers.Add(new ServerItem
                    {
                        Name = xs.Name,
                        Host = xs.Host,
                        Port = xs.Port,
                        Uid = xs.Uid ?? "xhttp_" + xs.Host,
                        IsReality = false
                    });
            }
            else if (!string.IsNullOrEmpty(cfg.Xhttp.Domain))
            {
                Servers.Add(new ServerItem { Name = "XHTTP", IsHeader = true });
                Servers.Add(new ServerItem
                {
                    Name = $"XHTTP ({cfg.Xhttp.Domain})",
                    Host = cfg.Xhttp.Domain,
                    Port = cfg.Xhttp.Port,
                    Uid = "xhttp_default",
                    IsReality = false
                });
            }

            // ── Бункер — всегда доступен ────────────────────────────────
            Servers.Add(new ServerItem { Name = "Бункерный Режим", IsHeader = true });
            // Added on every successful load regardless of config; the label depends only on
            // whether BunkerSfu is enabled.
            Servers.Add(new ServerItem
            {
                Name = cfg.BunkerSfu?.Enabled == true ? "🛡 Бункер (WB)" : "🛡 Бункер (TURN через VK)",
                Uid = "bunker_vk",
                IsBunker = true,
                IsReachable = true,
                PingText = ""
            });

            // ── TCP ping — у Hysteria2 на порт 443 ─
            await Task.WhenAll(
                Servers
                    .Where(s => !s.IsHeader && !s.IsBunker)         // бункер — не тестируем
                    .Select(async s =>
                    {
                        // Shows a pending marker while all probes run concurrently under
                        // Task.WhenAll.
                        s.PingText = "...";
                        // Hysteria2 entries are probed on 443 instead of their configured port; a
                        // negative result means the probe failed.
                        int ms = await PhysicalTcpProbe.MeasureAsync(s.Host, s.IsHysteria ? 443 : s.Port);
                        s.PingMs = ms;
                        // Only a failed Hysteria2 probe is marked unavailable and shown as a dash;
                        // other failures show a cross.
                        s.IsPingUnavailable = s.IsHysteria && ms < 0;
                        s.PingText = ms >= 0 ? $"{ms} ms" : (s.IsPingUnavailable ? "—" : "✗");
                        s.IsReachable = ms >= 0;
                    }));

            // ── Highlight current server ─────────────────────────────────────
            var curUid = _settingsService.Settings.SelectedServerUid;
            // Selects the first non-header entry whose Uid matches the saved one. With AutoSelect
            // on, nothing is selected. Because IsLoading is still true here,
            // OnSelectedIndexChanged does not react.
            for (int i = 0; i < Servers.Count; i++)
            {
                if (!AutoSelect && !Servers[i].IsHeader && Servers[i].Uid == curUid)
                {
                    SelectedIndex = i;
                    break;
                }
            }
        }
        catch (Exception ex) { LoadError = ex.Message; }
        finally { IsLoading = false; }
    }

    public string SelectedServerName
    {
        get
        {
            // Auto mode overrides any index; an out-of-range index yields an empty name.
            if (AutoSelect) return "Авто";
            if (SelectedIndex < 0 || SelectedIndex >= Servers.Count) return string.Empty;
            return Servers[SelectedIndex].Name;
        }
    }

    /// <summary>Call when dialog closes with OK. Persists selection to settings.</summary>
    public bool SaveSelection()
    {
        // Refuses while loading, or when neither auto mode nor a non-header entry is chosen;
        // nothing is written in that case.
        if (!CanSaveSelection)
            return false;

        _settingsService.Settings.AutoSelectServer = AutoSelect;

        // In auto mode the manual selection fields are cleared, and ConnectionMode is left as it
        // was.
        if (AutoSelect)
        {
            _settingsService.Settings.SelectedServerUid = string.Empty;
            _settingsService.Settings.SelectedServerName = string.Empty;
            _settingsService.Settings.SelectedServerIndex = -1;
        }

        if (!AutoSelect && SelectedIndex >= 0 && SelectedIndex < Servers.Count)
        {
            var item = Servers[SelectedIndex];
            if (!item.IsHeader)
            {
                _settingsService.Settings.SelectedServerUid = item.Uid;
                _settingsService.Settings.SelectedServerName = item.Name;
                _settingsService.Settings.SelectedServerIndex = SelectedIndex;

                // The connection mode follows the chosen row. Bunker also enables BunkerEnabled,
                // and submarine uses its H3 flag.
                if (item.IsBunker)
                {
                    _settingsService.Settings.ConnectionMode = ConnectionMode.Bunker;
                    _settingsService.Settings.BunkerEnabled = true;
                }
                else if (item.IsSubmarine)
                {
                    _settingsService.Settings.ConnectionMode = item.SubmarineH3
                        ? ConnectionMode.SubmarineH3
                        : ConnectionMode.Submarine;
                }
                else
                {
                    // Only the synthesized default XHTTP entry maps to Xhttp. XHTTP servers taken
                    // from AllServers fall through to Auto, as do reality and x5 entries.
                    _settingsService.Settings.ConnectionMode = item.Uid == "xhttp_default"
                        ? ConnectionMode.Xhttp
                        : item.IsHysteria ? ConnectionMode.Hysteria2 : ConnectionMode.Auto;
                }
            }
        }

        // Persists all changes in one call after every field has been set.
        _settingsService.Save();
        return true;
    }

    // выбор авто авто-сбрасывает ручной выбор и наоборот
    partial void OnAutoSelectChanged(bool value) { if (value) SelectedIndex = -1; }
    /// <summary>
    /// Only a real, non-header selection outside loading turns auto mode off. Setting -1 from
    /// OnAutoSelectChanged does nothing here, so the two hooks do not loop.
    /// </summary>
    partial void OnSelectedIndexChanged(int value)
    {
        if (!IsLoading && value >= 0 && value < Servers.Count && !Servers[value].IsHeader)
            AutoSelect = false;
    }
}

public partial class ServerItem : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _uid = string.Empty;
    [ObservableProperty] private bool _isHeader;
    [ObservableProperty] private bool _isReality;
    /// <summary>
    /// Init-only and not observable, unlike the other flags; fixed when the item is created.
    /// Hysteria2 items also set IsReality, so IsReality alone does not tell them apart.
    /// </summary>
    public bool IsHysteria { get; init; }
    [ObservableProperty] private string _pingText = "";
    /// <summary>
    /// -1 until a probe succeeds; the ping step stores failures as the negative value returned by
    /// the probe.
    /// </summary>
    [ObservableProperty] private int _pingMs = -1;
    [ObservableProperty] private bool _isPingUnavailable;
    /// <summary>True if the server responded to TCP ping (or is not pinged at all).</summary>
    [ObservableProperty] private bool _isReachable;
    [ObservableProperty] private bool _isBunker;
    [ObservableProperty] private bool _isSubmarine;
    [ObservableProperty] private bool _submarineH3;
}
