// Stand-in for the ELTATOR server's messages, acks, log uploads and support messages; in memory.
using System.Text;
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

public static class MessageEndpoints
{
    public record NewMessage(int AccountId, string Title, string Body = "", string Severity = "info", string? Url = null, string? UrlLabel = null);
    public record AckRequest(string Hwid, long Id, string Action);
    public record LogUpload(string Hwid, string Reason, string? Comment, string Log);
    public record SupportRequest(string Hwid, string Message);

    public static void MapMessageEndpoints(this WebApplication app, Store store)
    {
        var messages = new List<(int AccountId, AppMessage Message)>();
        var uploads = new List<object>();
        var support = new List<object>();

        // By hand: gives an account a message.
        app.MapPost("/stub/messages", (NewMessage body) =>
        {
            lock (store.Gate)
            {
                if (store.Accounts.All(a => a.Id != body.AccountId)) return Results.NotFound(new { error = "account_not_found" });
                var message = new AppMessage
                {
                    Id = messages.Count + 1, Title = body.Title, Body = body.Body, Severity = body.Severity,
                    Url = body.Url, UrlLabel = body.UrlLabel, CreatedAt = DateTime.UtcNow
                };
                messages.Add((body.AccountId, message));
                return Results.Ok(new { message.Id });
            }
        });

        app.MapGet("/api/messages", (string hwid) =>
        {
            lock (store.Gate)
            {
                var account = store.AccountOf(hwid);
                if (account == null) return Results.NotFound(new { error = "device_not_linked" });
                return Results.Ok(messages.Where(m => m.AccountId == account.Id).Select(m => m.Message).Reverse().ToList());
            }
        });

        app.MapPost("/api/messages/ack", (AckRequest body) =>
        {
            lock (store.Gate)
            {
                var account = store.AccountOf(body.Hwid);
                var message = messages.FirstOrDefault(m => m.AccountId == account?.Id && m.Message.Id == body.Id).Message;
                if (message == null) return Results.NotFound(new { error = "message_not_found" });
                if (body.Action == "read") message.IsUnread = false;
                return Results.Ok(new { ok = true });
            }
        });

        app.MapPost("/api/logs", (LogUpload body) =>
        {
            lock (store.Gate)
            {
                uploads.Add(new
                {
                    body.Hwid, AccountId = store.AccountOf(body.Hwid)?.Id, body.Reason, body.Comment,
                    Size = Encoding.UTF8.GetByteCount(body.Log), At = DateTime.UtcNow
                });
                return Results.Ok(new { ok = true });
            }
        });

        app.MapPost("/api/support", (SupportRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Message)) return Results.BadRequest(new { error = "empty_message" });
            lock (store.Gate)
            {
                support.Add(new { body.Hwid, AccountId = store.AccountOf(body.Hwid)?.Id, body.Message, At = DateTime.UtcNow });
                return Results.Ok(new { ok = true });
            }
        });

        // By hand: what was received.
        app.MapGet("/stub/logs", () => { lock (store.Gate) return Results.Ok(uploads.ToList()); });
        app.MapGet("/stub/support", () => { lock (store.Gate) return Results.Ok(support.ToList()); });
    }
}
