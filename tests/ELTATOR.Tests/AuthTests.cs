/*
 * Drives AuthService and OAuthService through sign-in, linking, restore, recovery and sign-out
 * against the shared StubServer. The stub plays the outside parties: PairAsync makes it confirm a
 * pairing code for a Telegram user, and Browser fakes a user who opens the OAuth page and presses
 * allow or deny. Services get 20 ms timings so their waits finish quickly. Fresh hwids and random
 * user ids keep tests that share the fixture apart, and results are read back from
 * SettingsService, sometimes through a second instance on the same folder.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class AuthTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Passed as both timing arguments of AuthService and as the first one of OAuthService.
    /// </summary>
    private static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(20);
    private static readonly CancellationToken None = CancellationToken.None;

    private (SettingsService Settings, AuthService Auth) NewDevice()
    {
        var settings = server.NewSettings();
        return (settings, new AuthService(new ApiClient(settings), settings, Fast, Fast));
    }

    /// <summary>
    /// giveUpSeconds becomes the second TimeSpan. The default 10 s outlasts every browser answer
    /// here.
    /// </summary>
    private static OAuthService OAuth(SettingsService settings, Action<string> browser, double giveUpSeconds = 10)
        => new(new ApiClient(settings), Fast, TimeSpan.FromSeconds(giveUpSeconds), browser);

    /// <summary>
    /// Random ids from 1 up to long.MaxValue keep the Telegram, VK and Google users of different
    /// tests from matching on the shared stub.
    /// </summary>
    private static long NewUserId() => Random.Shared.NextInt64(1, long.MaxValue);

    /// <summary>Registers a code, lets the bot confirm it for a Telegram user, and waits for the result.</summary>
    private async Task<string?> PairAsync(AuthService auth, bool link, long telegramId)
    {
        // The code is registered before the stub confirms it, and the token from registration is
        // needed to await the outcome. The result is null on success or an error code such as
        // expired or account_conflict.
        var code = auth.GeneratePairCode();
        var registration = await auth.RegisterAccountPairAsync(code, link, None);
        await server.Http.PostAsJsonAsync("/stub/telegram/confirm", new { code, telegramId });
        return await auth.AwaitAccountPairAsync(code, registration.PairToken, link, None);
    }

    /// <summary>A browser that opens the sign-in page and presses its allow or deny button.</summary>
    private Action<string> Browser(string answer, long userId = 0, string name = "") => url => _ = Task.Run(async () =>
    {
        // Runs on a discarded Task.Run so the URL opener returns at once while the OAuth wait goes
        // on. The regex takes the form action ending in the answer, for example deny matches
        // action="…/deny", and posts userId and name as form fields.
        var page = await server.Http.GetStringAsync(url);
        var action = Regex.Match(page, $"action=\"([^\"]*/{answer})\"").Groups[1].Value;
        await server.Http.PostAsync(action, new FormUrlEncodedContent(
            new Dictionary<string, string> { ["userId"] = userId.ToString(), ["name"] = name }));
    });

    [Fact]
    public async Task Telegram_code_confirmed_signs_in_and_a_second_device_joins_that_account()
    {
        var (settings, auth) = NewDevice();
        var telegramId = NewUserId();
        // Null means success. A second SettingsService reading the same folder proves the link was
        // saved to disk.
        Assert.Null(await PairAsync(auth, false, telegramId));
        var s = settings.Settings;
        Assert.True(s.IsLinked);
        Assert.Equal(telegramId, s.TelegramAccountId);
        Assert.True(s.OwnerUserId > 0 && s.TotalGb > 0 && s.ExpiresAt != "" && s.Uuid != "");
        Assert.True(new SettingsService(new HwidGenerator(), settings.DataDirectory).Settings.IsLinked);

        var (other, otherAuth) = NewDevice();
        Assert.Null(await PairAsync(otherAuth, false, telegramId));
        // Pairing another device with the same Telegram id joins that account, which shows as the
        // same uuid.
        Assert.Equal(s.Uuid, other.Settings.Uuid);
    }

    [Fact]
    public async Task A_code_in_use_is_refused_and_an_expired_code_reports_expired()
    {
        var (settings, auth) = NewDevice();
        string? failed = null;
        auth.PairRegistrationFailed += e => failed = e;
        var code = auth.GeneratePairCode();
        var registration = await auth.RegisterAccountPairAsync(code, false, None);
        // Registering a code that is already registered throws and raises PairRegistrationFailed
        // with code_in_use. The first registration stays valid, so expiring it through the stub
        // turns the wait into expired.
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.RegisterAccountPairAsync(code, false, None));
        Assert.Equal("code_in_use", failed);

        (await server.Http.PostAsJsonAsync("/stub/pair/expire", new { code })).EnsureSuccessStatusCode();
        Assert.Equal("expired", await auth.AwaitAccountPairAsync(code, registration.PairToken, false, None));
        Assert.False(settings.Settings.IsLinked);
    }

    [Fact]
    public async Task Linking_Telegram_adds_it_to_the_account_and_refuses_a_conflict_or_a_second_id()
    {
        var (first, firstAuth) = NewDevice();
        // The first device gets its account by direct binding and adopts it through restore.
        // Linking Telegram then adds a provider without changing the uuid.
        await server.BindAsync(first.Settings.Hwid, await server.CreateAccountAsync());
        Assert.True(await firstAuth.TryRestoreBindingAsync(None));
        var uuid = first.Settings.Uuid;
        var firstTelegram = NewUserId();
        Assert.Null(await PairAsync(firstAuth, true, firstTelegram));
        Assert.Equal(firstTelegram, first.Settings.TelegramAccountId);
        Assert.Equal(uuid, first.Settings.Uuid);

        var (second, secondAuth) = NewDevice();
        var secondTelegram = NewUserId();
        Assert.Null(await PairAsync(secondAuth, false, secondTelegram));
        // Linking the first device's Telegram id from the second account gives account_conflict.
        // Linking any other id gives provider_already_linked, since this account already has
        // Telegram, and the stored id stays unchanged.
        Assert.Equal("account_conflict", await PairAsync(secondAuth, true, firstTelegram));
        Assert.Equal("provider_already_linked", await PairAsync(secondAuth, true, NewUserId()));
        Assert.Equal(secondTelegram, second.Settings.TelegramAccountId);
    }

    [Fact]
    public async Task Vk_sign_in_in_the_browser_then_Google_linked_to_the_same_account()
    {
        var (settings, auth) = NewDevice();
        var vkId = NewUserId();
        using (var vk = OAuth(settings, Browser("allow", vkId, "Ivan")))
        {
            // Mode login with an empty uuid signs in, and completing it with link false stores the
            // VK id and name and links the device.
            var result = await vk.AuthorizeAsync("vk", settings.Settings.Hwid, "login", "", None);
            Assert.True(result.Success);
            await auth.CompleteOAuthAsync(result, false, None);
        }
        var s = settings.Settings;
        Assert.True(s.IsLinked);
        Assert.Equal((vkId, "Ivan"), (s.VkAccountUserId, s.VkAccountName));

        var googleId = NewUserId();
        using var google = OAuth(settings, Browser("allow", googleId, "Anna"));
        // Mode link passes the current uuid. Completing with link true adds the Google id and
        // name, keeps the VK id, and takes the uuid of the account the server returned.
        var linked = await google.AuthorizeAsync("google", s.Hwid, "link", s.Uuid, None);
        await auth.CompleteOAuthAsync(linked, true, None);
        Assert.Equal((googleId, "Anna", vkId), (s.GoogleAccountUserId, s.GoogleAccountName, s.VkAccountUserId));
        Assert.Equal(linked.Account!.Uuid, s.Uuid);
    }

    [Fact]
    public async Task A_denied_sign_in_is_access_denied_and_an_unanswered_one_gives_up_or_is_cancelled()
    {
        var settings = server.NewSettings();
        using var denied = OAuth(settings, Browser("deny"));
        var result = await denied.AuthorizeAsync("google", settings.Settings.Hwid, "login", "", None);
        Assert.Equal((false, "access_denied"), (result.Success, result.ErrorCode));
        Assert.False(settings.Settings.IsLinked);

        // This browser never answers, so the 0.3 s give-up ends the wait. ThrowsAnyAsync also
        // accepts subclasses such as TaskCanceledException.
        using var silent = OAuth(settings, _ => { }, giveUpSeconds: 0.3);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => silent.AuthorizeAsync("vk", settings.Settings.Hwid, "login", "", None));

        using var cancelled = OAuth(settings, _ => { });
        // The call is started but not awaited, so CancelCurrentAuth can stop it long before the 10
        // s give-up.
        var waiting = cancelled.AuthorizeAsync("vk", settings.Settings.Hwid, "login", "", None);
        cancelled.CancelCurrentAuth();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task Restore_applies_a_bound_hwid_and_reports_an_unbound_one()
    {
        var (unbound, unboundAuth) = NewDevice();
        Assert.False(await unboundAuth.TryRestoreBindingAsync(None));
        Assert.False(unbound.Settings.IsLinked);

        var (settings, auth) = NewDevice();
        // The 20 GB account lets TotalGb show that the restored values came from this binding.
        // StatusMessage must fire at least once.
        var accountId = await server.CreateAccountAsync(gb: 20);
        await server.BindAsync(settings.Settings.Hwid, accountId);
        string? status = null;
        auth.StatusMessage += m => status = m;
        Assert.True(await auth.TryRestoreBindingAsync(None));
        Assert.Equal((true, accountId, 20.0), (settings.Settings.IsLinked, settings.Settings.OwnerUserId, settings.Settings.TotalGb));
        Assert.NotNull(status);
    }

    [Fact]
    public async Task Recovery_picks_up_a_later_binding_and_sign_out_keeps_the_hwid_and_stops_it()
    {
        var (settings, auth) = NewDevice();
        var hwid = settings.Settings.Hwid;
        // Recovery starts while the hwid is still unbound and must notice the later binding by
        // itself. The loop below waits up to 200 × 25 ms = 5 s.
        auth.StartBindingRecovery();
        await Task.Delay(100);
        var accountId = await server.CreateAccountAsync();
        await server.BindAsync(hwid, accountId);
        for (var i = 0; i < 200 && !settings.Settings.IsLinked; i++) await Task.Delay(25);
        Assert.Equal(accountId, settings.Settings.OwnerUserId);

        var before = settings.Settings;
        // SignOut swaps in a new Settings object. The saved copy keeps the hwid and is marked
        // signed out, unlinked and without a uuid.
        auth.SignOut();
        Assert.NotSame(before, settings.Settings);
        var saved = new SettingsService(new HwidGenerator(), settings.DataDirectory).Settings;
        Assert.Equal((hwid, true, false, ""), (saved.Hwid, saved.IsSignedOut, saved.IsLinked, saved.Uuid));

        // The hwid is still bound on the server, yet recovery started after sign-out must not
        // relink it within 200 ms.
        auth.StartBindingRecovery();
        await Task.Delay(200);
        Assert.False(settings.Settings.IsLinked);
    }
}
