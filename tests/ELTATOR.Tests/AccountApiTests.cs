/*
 * Exercises the account calls of ApiClient and FriendService against the shared StubServer, which
 * xUnit creates once and hands to every test in the class. Each test makes its own account and
 * fresh hwids through the stub's admin endpoints, so no test sees another's devices or friends.
 * DeviceAsync is the usual setup: a new settings folder, its hwid bound to an account, and an
 * ApiClient built on those settings.
 */
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class AccountApiTests : IClassFixture<StubServer>
{
    private readonly StubServer _server;

    public AccountApiTests(StubServer server) => _server = server;

    /// <summary>Settings with a fresh hwid bound to the account as a device named <paramref name="name"/>.</summary>
    internal static async Task<(SettingsService Settings, ApiClient Api, int DeviceId)> DeviceAsync(StubServer server, int accountId, string name = "PC")
    {
        var settings = server.NewSettings();
        var deviceId = await server.BindAsync(settings.Settings.Hwid, accountId, name);
        return (settings, new ApiClient(settings), deviceId);
    }

    [Fact]
    public async Task Link_status_gives_the_bound_accounts_traffic_expiry_uuid_and_owner()
    {
        // The account is created with 40 GB for 10 days. Nothing has been used, so remaining and
        // total both read 40. The expiry check allows a day either side of now plus ten days.
        var account = await _server.CreateAccountAsync(gb: 40, days: 10);
        var (settings, api, _) = await DeviceAsync(_server, account);

        var status = await api.CheckLinkStatus(settings.Settings.Hwid);

        Assert.True(status!.Linked);
        Assert.Equal(account, status.OwnerUserId);
        Assert.Equal(40, status.RemainingGb);
        Assert.Equal(40, status.TotalGb);
        Assert.False(string.IsNullOrEmpty(status.Uuid));
        Assert.InRange(DateTime.Parse(status.ExpiresAt), DateTime.UtcNow.AddDays(9), DateTime.UtcNow.AddDays(11));
    }

    [Fact]
    public async Task An_unbound_hwid_gets_Linked_false_or_the_servers_error_as_each_caller_expects()
    {
        var settings = _server.NewSettings();
        var hwid = settings.Settings.Hwid;
        using var api = new ApiClient(settings);

        // Status-style calls answer an unbound hwid with Linked false. The device and friend lists
        // instead throw HttpRequestException, with the server's error text as its message.
        Assert.False((await api.CheckLinkStatus(hwid))!.Linked);
        Assert.False((await api.GetInviteAsync(hwid))!.Linked);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetMyDevices(hwid));
        Assert.Equal("Устройство не привязано к аккаунту", error.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetPendingFriends(hwid));
    }

    [Fact]
    public async Task Devices_are_listed_with_the_current_one_and_block_limit_rename_delete_change_them()
    {
        var account = await _server.CreateAccountAsync();
        // Acting as the first device, the test blocks, limits and renames the second device and
        // deletes the third. The list is then sorted by id so the check does not depend on the
        // server's order, and IsCurrent marks only the device whose hwid asked.
        var (settings, api, current) = await DeviceAsync(_server, account, "PC");
        var (_, _, other) = await DeviceAsync(_server, account, "Phone");
        var (_, _, third) = await DeviceAsync(_server, account, "Tablet");
        var hwid = settings.Settings.Hwid;

        await api.BlockDevice(hwid, other, true);
        await api.SetDeviceLimit(hwid, other, 2.5);
        await api.RenameDevice(hwid, other, "Ноутбук");
        await api.DeleteDevice(hwid, third);

        var devices = (await api.GetMyDevices(hwid))!.Devices.OrderBy(d => d.DeviceId).ToList();
        Assert.Equal([current, other], devices.Select(d => d.DeviceId));
        Assert.Equal([true, false], devices.Select(d => d.IsCurrent));
        Assert.True(devices[1].Blocked);
        Assert.Equal(2.5, devices[1].LimitGb);
        Assert.Equal("Ноутбук", devices[1].Name);
    }

    [Fact]
    public async Task A_redeemed_friend_token_makes_a_linked_pending_friend_until_it_is_set_up()
    {
        var account = await _server.CreateAccountAsync();
        var (owner, api, _) = await DeviceAsync(_server, account);
        var friends = new FriendService(api, owner);
        var token = await friends.GetFriendTokenAsync();
        // Two fresh hwids redeem the same token through one client built on the first settings.
        // The hwid is an argument of each call, so one ApiClient serves both.
        var first = _server.NewSettings();
        var second = _server.NewSettings();
        using var friendApi = new ApiClient(first);
        await friendApi.RedeemFriendTokenAsync(first.Settings.Hwid, token);
        await friendApi.RedeemFriendTokenAsync(second.Settings.Hwid, token);

        var status = await friendApi.CheckLinkStatus(first.Settings.Hwid);
        Assert.True(status!.Linked);
        Assert.Equal(account, status.OwnerUserId);
        var pending = (await api.GetPendingFriends(owner.Settings.Hwid))!.Pending;
        // Each redemption leaves one pending entry, so two are expected. One is set up through
        // FriendService and one straight through ApiClient, and both must leave the pending list.
        Assert.Equal(2, pending.Count);

        await friends.SetupFriendAsync(pending[0].Id, "Маша", 5);
        await api.SetupFriend(owner.Settings.Hwid, pending[1].Id, "Петя", 0.5);

        Assert.Empty((await api.GetPendingFriends(owner.Settings.Hwid))!.Pending);
        // Sorting by name fixes the order so the limits 5 and 0.5 line up with the names given
        // above.
        var list = (await friends.GetFriendsAsync()).OrderBy(f => f.Name).ToList();
        Assert.Equal(["Маша", "Петя"], list.Select(f => f.Name));
        Assert.Equal([5, 0.5], list.Select(f => f.LimitGb));
        Assert.All(list, f => Assert.False(f.IsPending));
    }

    [Fact]
    public async Task An_invite_is_pending_first_then_ready_with_a_page_that_carries_the_friend_link()
    {
        var (settings, api, _) = await DeviceAsync(_server, await _server.CreateAccountAsync());
        var hwid = settings.Settings.Hwid;

        var first = await api.GetInviteAsync(hwid);
        Assert.Equal("pending", first!.Status);
        var ready = await api.GetInviteAsync(hwid);
        Assert.Equal("ready", ready!.Status);
        Assert.StartsWith(_server.BaseUrl + "/invite/", ready.PageUrl);
        var page = await _server.Http.GetStringAsync(ready.PageUrl);
        Assert.Contains("eltator://connect/" + await api.GetFriendTokenAsync(hwid), page);
    }
}
