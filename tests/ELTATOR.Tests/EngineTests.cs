/*
 * Builds the VPN engine's services as the app does, each a singleton in one ServiceProvider over
 * settings from StubServer. The server picker and XrayConfigGenerator are checked against the
 * stub's configuration, and the whitelist against its file cache. VpnEngine is checked through its
 * StateChanged events, and HeartbeatService through the beats the stub records. Connecting is
 * expected to end in FileNotFoundException because the engine program is missing. The states
 * raised before that show how many servers were tried.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ELTATOR.App.ViewModels;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ELTATOR.Tests;

public class EngineTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>The engine's part of App.ConfigureServices.</summary>
    private ServiceProvider Services(SettingsService settings)
    {
        // Each type has one instance per provider, so the engine, ConfigService and the other
        // services share one ApiClient and one settings object. Disposing the provider disposes
        // what it created, but not the settings instance handed in.
        var services = new ServiceCollection().AddSingleton(settings).AddSingleton<ApiClient>().AddSingleton<ConfigService>();
        foreach (var type in new[]
                 {
                     typeof(SystemProxyService), typeof(XrayCoreManager), typeof(HysteriaManager), typeof(SubmarineManager),
                     typeof(Tun2SocksManager), typeof(NetworkConfigurator), typeof(XrayConfigGenerator), typeof(HealthProbeService),
                     typeof(RecoveryService), typeof(NetworkMonitorService), typeof(VpnEngine), typeof(HeartbeatService),
                     typeof(WhitelistService), typeof(BunkerService)
                 })
            services.AddSingleton(type);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Picker_lists_the_servers_under_headers_and_saves_each_kind_with_its_mode()
    {
        var settings = server.NewSettings();
        using var sp = Services(settings);
        var picker = new ServerPickerViewModel(sp.GetRequiredService<ConfigService>(), settings);
        // Header rows are flagged IsHeader and shown with a # prefix in the expected list. Each
        // header is followed by the servers of its kind from the stub's configuration.
        await picker.LoadServersAsync();

        Assert.Equal(
            ["#Hysteria2", "Hysteria 1", "#VPN Reality", "Reality 1", "#Подводная лодка", "Submarine 1", "Submarine H3",
             "#Мобильные", "Mobile 1", "#XHTTP", "XHTTP (127.0.0.6)", "#Бункерный Режим", "🛡 Бункер (TURN через VK)"],
            picker.Servers.Select(s => (s.IsHeader ? "#" : "") + s.Name));

        void Save(string name, ConnectionMode mode, string uid)
        {
            // Selects the row by name and saves it. Saving a server must turn auto-select off and
            // store its mode, uid and name. A Reality server saves as mode Auto, and the Bunker
            // also sets BunkerEnabled.
            picker.SelectedIndex = picker.Servers.ToList().FindIndex(s => s.Name == name);
            Assert.True(picker.SaveSelection());
            Assert.False(settings.Settings.AutoSelectServer);
            Assert.Equal((mode, uid, name), (settings.Settings.ConnectionMode, settings.Settings.SelectedServerUid, settings.Settings.SelectedServerName));
        }
        Save("Hysteria 1", ConnectionMode.Hysteria2, "hy_h1");
        Save("Reality 1", ConnectionMode.Auto, "reality_r1");
        Save("Submarine H3", ConnectionMode.SubmarineH3, "submarine_s2");
        Save("Submarine 1", ConnectionMode.Submarine, "submarine_s1");
        Save("XHTTP (127.0.0.6)", ConnectionMode.Xhttp, "xhttp_default");
        Save("🛡 Бункер (TURN через VK)", ConnectionMode.Bunker, "bunker_vk");
        Assert.True(settings.Settings.BunkerEnabled);

        // Saving with auto-select on clears the uid to empty and the index to -1. It leaves the
        // last mode, Bunker here, as the reloaded settings show.
        picker.AutoSelect = true;
        Assert.True(picker.SaveSelection());
        var saved = new SettingsService(new HwidGenerator(), settings.DataDirectory).Settings;
        Assert.True(saved.AutoSelectServer);
        Assert.Equal(("", -1, ConnectionMode.Bunker), (saved.SelectedServerUid, saved.SelectedServerIndex, saved.ConnectionMode));
    }

    [Fact]
    public async Task Reality_fallback_leaves_hysteria_entries_to_their_own_section()
    {
        // Port 0 makes the system pick a free port. app.Urls gives the real address only after
        // StartAsync.
        await using var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // This config has only RealityServers. The entry with transport hysteria2 must be listed
        // under Hysteria2, and the Bunker row still appears although this config carries nothing
        // about it.
        app.MapGet("/api/config", () => new ServerConfig
        {
            RealityServers =
            [
                new() { Name = "Hy A", Host = "127.0.0.3", Port = 8444, Transport = "hysteria2" },
                new() { Name = "Legacy R", Host = "127.0.0.2", Port = 8443 }
            ]
        });
        await app.StartAsync();
        var settings = server.NewSettings();
        settings.Settings.ApiBaseUrl = app.Urls.First();
        using var sp = Services(settings);

        var picker = new ServerPickerViewModel(sp.GetRequiredService<ConfigService>(), settings);
        await picker.LoadServersAsync();
        Assert.Equal(["#Hysteria2", "Hy A", "#VPN Reality", "Legacy R", "#Бункерный Режим", "🛡 Бункер (TURN через VK)"],
            picker.Servers.Select(s => (s.IsHeader ? "#" : "") + s.Name));

        var states = new List<ConnectionState>();
        var engine = sp.GetRequiredService<VpnEngine>();
        engine.StateChanged += states.Add;
        await Assert.ThrowsAsync<FileNotFoundException>(() => engine.ConnectAsync(CancellationToken.None));
        // Two Connecting states, one for each listed server, come before Error.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connecting, ConnectionState.Error], states);
    }

    [Fact]
    public async Task Generated_config_dials_the_reality_and_xhttp_servers_with_the_account_uuid()
    {
        using var sp = Services(server.NewSettings());
        var config = await sp.GetRequiredService<ConfigService>().LoadConfigAsync();
        var generator = sp.GetRequiredService<XrayConfigGenerator>();

        var reality = config.AllServers.First(s => s.Uid == "reality_r1");
        // The arguments are the server, the account uuid and the local inbound port. The port
        // 10808 appears on the first inbound, the uuid as the vnext user id, and the Reality
        // public key is taken from the server entry.
        var root = JsonDocument.Parse(generator.Generate(reality, "uuid-r", 10808)).RootElement;
        Assert.Equal(10808, root.GetProperty("inbounds")[0].GetProperty("port").GetInt32());
        var proxy = root.GetProperty("outbounds")[0];
        var vnext = proxy.GetProperty("settings").GetProperty("vnext")[0];
        Assert.Equal(("127.0.0.2", 8443, "uuid-r"),
            (vnext.GetProperty("address").GetString(), vnext.GetProperty("port").GetInt32(), vnext.GetProperty("users")[0].GetProperty("id").GetString()));
        var rs = proxy.GetProperty("streamSettings").GetProperty("realitySettings");
        Assert.Equal((reality.PublicKey, "0a1b2c3d", "reality.example"),
            (rs.GetProperty("publicKey").GetString(), rs.GetProperty("shortId").GetString(), rs.GetProperty("serverName").GetString()));

        // XHTTP comes from config.Xhttp rather than AllServers, so an entry is built from its
        // domain, port and path. The outbound must use network xhttp with that path.
        var xhttp = new ServerEntry { Host = config.Xhttp.Domain, Port = config.Xhttp.Port, Transport = "xhttp", Path = config.Xhttp.Path };
        proxy = JsonDocument.Parse(generator.Generate(xhttp, "uuid-x", 10809)).RootElement.GetProperty("outbounds")[0];
        vnext = proxy.GetProperty("settings").GetProperty("vnext")[0];
        Assert.Equal(("127.0.0.6", 8446, "uuid-x"),
            (vnext.GetProperty("address").GetString(), vnext.GetProperty("port").GetInt32(), vnext.GetProperty("users")[0].GetProperty("id").GetString()));
        var stream = proxy.GetProperty("streamSettings");
        Assert.Equal(("xhttp", "/xh"), (stream.GetProperty("network").GetString(), stream.GetProperty("xhttpSettings").GetProperty("path").GetString()));
    }

    [Fact]
    public async Task Whitelist_is_fetched_cached_in_a_file_and_routed_direct()
    {
        var settings = server.NewSettings();
        using (var sp = Services(settings))
            await sp.GetRequiredService<WhitelistService>().RefreshAsync();

        // Nothing is expected to listen on port 1, so the second provider can only use the file
        // written by the first RefreshAsync.
        settings.Settings.ApiBaseUrl = "http://127.0.0.1:1";
        using var offline = Services(settings);
        offline.GetRequiredService<WhitelistService>().LoadCache();
        var config = offline.GetRequiredService<XrayConfigGenerator>().Generate(new ServerEntry { Host = "127.0.0.2", Port = 1 }, "u", 1);
        // The first routing rule sends the whitelisted domains direct, each with the domain:
        // prefix.
        var rule = JsonDocument.Parse(config).RootElement.GetProperty("routing").GetProperty("rules")[0];
        Assert.Equal("direct", rule.GetProperty("outboundTag").GetString());
        Assert.Equal(["domain:bank.example", "domain:gov.example", "domain:mail.example"],
            rule.GetProperty("domain").EnumerateArray().Select(d => d.GetString()));
    }

    [Fact]
    public async Task Connect_without_the_engine_program_ends_in_error_and_auto_tries_every_server()
    {
        var settings = server.NewSettings();
        settings.Settings.AutoSelectServer = false;
        settings.Settings.SelectedServerUid = "reality_r1";
        using var sp = Services(settings);
        var engine = sp.GetRequiredService<VpnEngine>();
        var states = new List<ConnectionState>();
        engine.StateChanged += states.Add;

        // With a fixed server only one attempt is made before Error, and the exception names the
        // missing xray program.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => engine.ConnectAsync(CancellationToken.None));
        Assert.Contains("xray", error.Message);
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Error], states);

        states.Clear();
        settings.Settings.AutoSelectServer = true;
        await Assert.ThrowsAsync<FileNotFoundException>(() => engine.ConnectAsync(CancellationToken.None));
        // Hysteria, Reality, two Submarine, Mobile, XHTTP: the Bunker is left to its own mode.
        Assert.Equal([.. Enumerable.Repeat(ConnectionState.Connecting, 6), ConnectionState.Error], states);
        // IsAutoSwitching must be cleared once every server has failed.
        Assert.False(engine.IsAutoSwitching);
    }

    [Fact]
    public async Task Switching_mode_while_disconnected_starts_nothing()
    {
        using var sp = Services(server.NewSettings());
        var engine = sp.GetRequiredService<VpnEngine>();
        var states = new List<ConnectionState>();
        engine.StateChanged += states.Add;

        // With nothing connected, switching raises no state event and leaves the engine
        // Disconnected.
        await engine.SwitchModeAsync(ConnectionMode.Bunker);

        Assert.Empty(states);
        Assert.Equal(ConnectionState.Disconnected, engine.State);
    }

    [Fact]
    public async Task Heartbeat_reports_periodically_with_the_updated_mode_until_stopped()
    {
        var settings = server.NewSettings();
        await server.BindAsync(settings.Settings.Hwid, await server.CreateAccountAsync());
        using var sp = Services(settings);
        // A 50 ms interval lets several beats arrive within the polling windows below.
        using var heartbeat = new HeartbeatService(sp.GetRequiredService<ApiClient>(), settings, TimeSpan.FromMilliseconds(50));

        heartbeat.Start("reality", "wifi");
        await Until(b => b.Count >= 2 && b.Mode == "reality" && b.NetworkType == "wifi");
        // Later beats must carry the new mode without Start being called again.
        heartbeat.UpdateMode("bunker");
        await Until(b => b.Mode == "bunker");
        heartbeat.Stop();
        // A beat already in flight at Stop may still land, so after 200 ms the count may exceed
        // the stopped count by at most one.
        var stopped = await Beats();
        await Task.Delay(200);
        Assert.InRange((await Beats())!.Count, stopped!.Count, stopped.Count + 1);

        async Task<Heartbeats?> Beats()
        {
            // A non-success answer, such as when nothing is recorded for this hwid, reads as null,
            // so Until keeps waiting.
            var response = await server.Http.GetAsync($"/stub/heartbeats/{settings.Settings.Hwid}");
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Heartbeats>() : null;
        }
        async Task Until(Func<Heartbeats, bool> condition)
        {
            // Polls up to 100 times, 50 ms apart (about 5 s), before failing.
            for (var i = 0; i < 100; i++)
            {
                if (await Beats() is { } b && condition(b)) return;
                await Task.Delay(50);
            }
            Assert.Fail("heartbeat not recorded");
        }
    }

    /// <summary>
    /// Matches the JSON the stub returns for a hwid's beats: how many, and the latest mode and
    /// network type.
    /// </summary>
    private sealed record Heartbeats(int Count, string Mode, string NetworkType);
}
