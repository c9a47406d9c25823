/*
 * Tests the inbox, log uploads, support messages and the Telegram proxy link against StubServer.
 * Messages are put on an account through the stub and read back through MessageService. Uploads
 * and support messages are read back from the stub's records and filtered by hwid, since the
 * fixture is shared. Offline gives a second settings object on the same folder whose server
 * address refuses connections, to show what survives when the server cannot be reached. FileLogger
 * is static, so the upload tests set it up only when no log file exists yet.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class InboxLogsSupportTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// These records mirror the JSON of the stub's upload and support records.
    /// </summary>
    private sealed record Upload(string Hwid, int? AccountId, string Reason, string? Comment, int Size);
    private sealed record Support(string Hwid, int? AccountId, string Message);

    private async Task<(SettingsService Settings, int AccountId)> LinkedAsync()
    {
        var settings = server.NewSettings();
        var accountId = await server.CreateAccountAsync();
        await server.BindAsync(settings.Settings.Hwid, accountId);
        return (settings, accountId);
    }

    private async Task<long> GiveMessageAsync(int accountId, string title)
    {
        var response = await server.Http.PostAsJsonAsync("/stub/messages", new { accountId, title });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<IdBody>())!.Id;
    }

    private sealed record IdBody(long Id);

    /// <summary>
    /// InboxStore is built on the same settings, so instances on one folder share the local copy of
    /// messages and their read state.
    /// </summary>
    private static MessageService Messages(SettingsService settings)
        => new(new ApiClient(settings), settings, new InboxStore(settings));

    /// <summary>The same data folder and hwid, pointed at a port nothing listens on.</summary>
    private static SettingsService Offline(SettingsService settings)
    {
        var copy = new SettingsService(new HwidGenerator(), settings.DataDirectory);
        // Opening a listener on port 0 and stopping it at once yields a port nothing listens on,
        // so calls to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        copy.Settings.ApiBaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return copy;
    }

    private async Task<List<Upload>> UploadsOfAsync(string hwid)
        => (await server.Http.GetFromJsonAsync<List<Upload>>("/stub/logs"))!.Where(u => u.Hwid == hwid).ToList();

    private static void EnsureLogFile()
    {
        if (FileLogger.LogFilePath == null)
            FileLogger.Initialize(Path.Combine(Path.GetTempPath(), "eltator-tests", Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task Inbox_fetches_messages_and_an_ack_marks_one_read_here_and_on_the_server()
    {
        var (settings, accountId) = await LinkedAsync();
        var first = await GiveMessageAsync(accountId, "Первое");
        var second = await GiveMessageAsync(accountId, "Второе");
        var inbox = Messages(settings);
        var changes = 0;
        inbox.UnreadChanged += () => changes++;

        await inbox.RefreshAsync();
        // Messages come back newest first. The refresh and the ack each raise UnreadChanged,
        // giving 2 in all.
        Assert.Equal([second, first], inbox.GetMessagesSnapshot().Select(m => m.Id));
        Assert.All(inbox.GetMessagesSnapshot(), m => Assert.True(m.IsUnread));

        await inbox.AckAsync(first, "read");
        Assert.Equal(2, changes);
        Assert.False(inbox.GetMessagesSnapshot().Single(m => m.Id == first).IsUnread);

        // Another install of the same device sees the server's read state.
        var elsewhere = server.NewSettings();
        // A fresh folder with the same hwid has no local read state, so the read flag it shows can
        // only come from the server.
        elsewhere.Settings.Hwid = settings.Settings.Hwid;
        var fresh = Messages(elsewhere);
        await fresh.RefreshAsync();
        Assert.Equal([false, true], fresh.GetMessagesSnapshot().OrderBy(m => m.Id).Select(m => m.IsUnread));
    }

    [Fact]
    public async Task An_ack_that_cannot_be_sent_keeps_the_message_read_through_later_refreshes()
    {
        var (settings, accountId) = await LinkedAsync();
        var id = await GiveMessageAsync(accountId, "Сообщение");
        await Messages(settings).RefreshAsync();

        var offline = Messages(Offline(settings));
        // The ack cannot reach the server, yet the message stays read locally through a refresh. A
        // later online refresh on the same folder still shows it read.
        await offline.AckAsync(id, "read");
        await offline.RefreshAsync();
        Assert.False(offline.GetMessagesSnapshot().Single().IsUnread);

        var again = Messages(settings);
        await again.RefreshAsync();
        Assert.False(again.GetMessagesSnapshot().Single().IsUnread);
    }

    [Fact]
    public async Task A_manual_upload_sends_the_log_with_its_comment()
    {
        EnsureLogFile();
        var (settings, accountId) = await LinkedAsync();
        var uploads = new LogUploadService(new ApiClient(settings), settings);

        Assert.True(await uploads.UploadManualAsync("не подключается"));

        // The stub's single record for this hwid must carry reason manual, the comment, a nonzero
        // size and the linked account's id.
        var stored = Assert.Single(await UploadsOfAsync(settings.Settings.Hwid));
        Assert.True(stored is { Comment: "не подключается", Size: > 0, Reason: "manual" } && stored.AccountId == accountId);
    }

    [Fact]
    public async Task An_upload_while_the_server_is_down_is_recorded_as_failed_newest_first()
    {
        EnsureLogFile();
        var settings = server.NewSettings();
        // The first upload succeeds with no comment from an unlinked device, and the second, from
        // the offline copy on the same folder, fails. Both land in one history, newest first, each
        // with a size text ending in КБ.
        Assert.True(await new LogUploadService(new ApiClient(settings), settings).UploadManualAsync(null));

        var offline = Offline(settings);
        var uploads = new LogUploadService(new ApiClient(offline), offline);
        Assert.False(await uploads.UploadManualAsync("x"));

        var history = uploads.GetHistory();
        Assert.Equal([false, true], history.Select(h => h.Ok));
        Assert.All(history, h => Assert.True(h.Reason == "manual" && h.SizeText.EndsWith("КБ")));
    }

    [Fact]
    public async Task An_error_in_the_log_starts_one_automatic_upload()
    {
        EnsureLogFile();
        var (settings, _) = await LinkedAsync();
        var uploads = new LogUploadService(new ApiClient(settings), settings);
        var done = new TaskCompletionSource<string>();
        // Completion is the first status raised with busy false. Two errors logged back to back
        // must still produce a single upload, with reason error.
        uploads.UploadStatusChanged += (text, busy) => { if (!busy) done.TrySetResult(text); };
        uploads.Start();

        FileLogger.Error("test error", new InvalidOperationException("boom"));
        FileLogger.Error("another error");

        Assert.Equal("Диагностика отправлена", await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var stored = Assert.Single(await UploadsOfAsync(settings.Settings.Hwid));
        Assert.Equal("error", stored.Reason);
    }

    [Fact]
    public async Task A_support_message_is_stored_and_an_empty_one_is_refused_with_the_servers_error()
    {
        var (settings, accountId) = await LinkedAsync();
        var api = new ApiClient(settings);

        await api.SendSupportMessageAsync(settings.Settings.Hwid, "Помогите");
        // A blank message is refused, and the exception's message is the server's error code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.SendSupportMessageAsync(settings.Settings.Hwid, " "));
        Assert.Equal("empty_message", error.Message);

        var stored = (await server.Http.GetFromJsonAsync<List<Support>>("/stub/support"))!.Single(s => s.Hwid == settings.Settings.Hwid);
        Assert.Equal(("Помогите", accountId), (stored.Message, stored.AccountId));
    }

    [Fact]
    public async Task Telegram_help_builds_the_proxy_link_from_the_configuration()
    {
        var settings = server.NewSettings();
        // The link is built from the proxy host, port and secret in the stub's configuration,
        // fetched through ConfigService.
        var link = await new MtProtoService(new ConfigService(new ApiClient(settings))).GetProxyLinkAsync();
        Assert.Equal("https://t.me/proxy?server=127.0.0.7&port=8447&secret=ee00112233445566778899aabbccddeeff", link);
    }
}
