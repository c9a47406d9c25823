/*
 * Runs the API server app inside the test process on port 0, so the OS picks a free loopback port,
 * and exposes the real address and an HttpClient bound to it. xUnit calls InitializeAsync before
 * the tests and DisposeAsync after them, so BaseUrl and Http are valid only between those calls.
 * Helpers create accounts and bindings through the /stub routes and build settings in throwaway
 * folders.
 */
using System.Net.Http.Json;
using ELTATOR.ApiServer;
using ELTATOR.Core.Services;
using Microsoft.AspNetCore.Builder;

namespace ELTATOR.Tests;

/// <summary>The backend stand-in, started in-process on a free loopback port.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication _app = null!;
    public string BaseUrl { get; private set; } = string.Empty;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = ApiServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        // Once the app has started, Urls holds the address with the port actually bound, not 0.
        BaseUrl = _app.Urls.First();
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }

    /// <summary>Settings in a fresh temporary folder, with a hwid of their own, pointed at this server.</summary>
    public SettingsService NewSettings()
    {
        var settings = TempSettings();
        settings.Settings.Hwid = Guid.NewGuid().ToString("N");
        settings.Settings.ApiBaseUrl = BaseUrl;
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Each call gets its own GUID folder, so saved settings never carry over between tests.
    /// </summary>
    public static SettingsService TempSettings()
        => new(new HwidGenerator(), Path.Combine(Path.GetTempPath(), "eltator-tests", Guid.NewGuid().ToString("N")));

    public async Task<int> CreateAccountAsync(double gb = 50, int days = 30)
    {
        var response = await Http.PostAsJsonAsync("/stub/accounts", new { gb, days });
        response.EnsureSuccessStatusCode();
        // IdBody reads both replies; any field a route leaves out stays 0.
        return (await response.Content.ReadFromJsonAsync<IdBody>())!.Id;
    }

    public async Task<int> BindAsync(string hwid, int accountId, string name = "PC")
    {
        var response = await Http.PostAsJsonAsync("/stub/bind", new { hwid, accountId, name });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<IdBody>())!.DeviceId;
    }

    private sealed record IdBody(int Id, int DeviceId);
}
