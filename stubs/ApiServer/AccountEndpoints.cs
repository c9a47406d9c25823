// Stand-in for the ELTATOR server's accounts, devices, friends and invites; in memory.
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

/// <summary>Link status, devices, friends and invites of the account a hwid is bound to.</summary>
public static class AccountEndpoints
{
    public record HwidBody(string Hwid);
    public record RedeemBody(string Hwid, string Token);
    public record DeviceBody(string Hwid, int DeviceId, bool Blocked = false, double LimitGb = 0, string Name = "");
    public record FriendSetupBody(string Hwid, string FriendId, string Name, double LimitGb);

    private static readonly object Done = new { ok = true };

    public static void MapAccountEndpoints(this WebApplication app, Store store)
    {
        app.MapGet("/api/link-status", (string hwid) =>
        {
            lock (store.Gate)
            {
                var account = store.AccountOf(hwid);
                return Results.Ok(account == null ? new LinkStatusResponse() : Store.Status(account));
            }
        });

        app.MapGet("/api/devices", (string hwid) => store.OnAccount(hwid, account => Results.Ok(new DevicesResponse
        {
            Devices = store.Devices.Where(d => d.AccountId == account.Id).Select(d => new DeviceInfoResponse
            {
                DeviceId = d.Id,
                Name = d.Name,
                Blocked = d.Blocked,
                IsCurrent = d.Hwid == hwid,
                LimitGb = d.LimitGb,
                LastSeen = d.LastSeen?.ToString("o")
            }).ToList()
        })));

        IResult OnDevice(DeviceBody body, Action<Device> change) => store.OnAccount(body.Hwid, account =>
        {
            var device = store.Devices.FirstOrDefault(d => d.Id == body.DeviceId && d.AccountId == account.Id);
            if (device == null) return Store.Error("Устройство не найдено", 404);
            change(device);
            return Results.Ok(Done);
        });
        app.MapPost("/api/devices/delete", (DeviceBody body) => OnDevice(body, d => store.Devices.Remove(d)));
        app.MapPost("/api/devices/block", (DeviceBody body) => OnDevice(body, d => d.Blocked = body.Blocked));
        app.MapPost("/api/devices/limit", (DeviceBody body) => OnDevice(body, d => d.LimitGb = body.LimitGb));
        app.MapPost("/api/devices/rename", (DeviceBody body) => OnDevice(body, d => d.Name = body.Name));

        IEnumerable<Device> FriendsOf(Account account) => store.Devices.Where(d => d.AccountId == account.Id && d.Friend);

        app.MapGet("/api/friends/token", (string hwid) => store.OnAccount(hwid, account => Results.Ok(account.FriendToken)));

        app.MapGet("/api/friends", (string hwid) => store.OnAccount(hwid, account => Results.Ok(FriendsOf(account)
            .Select(d => new FriendInfo { Id = d.Id.ToString(), Name = d.Name, LimitGb = d.LimitGb, IsPending = d.Pending })
            .ToList())));

        app.MapGet("/api/friends/pending", (string hwid) => store.OnAccount(hwid, account => Results.Ok(new PendingFriendsResponse
        {
            Pending = FriendsOf(account).Where(d => d.Pending).Select(d => new PendingFriend { Id = d.Id.ToString(), Name = d.Name }).ToList()
        })));

        app.MapPost("/api/friends/redeem", (RedeemBody body) =>
        {
            lock (store.Gate)
            {
                var owner = store.Accounts.FirstOrDefault(a => a.FriendToken == body.Token);
                if (owner == null) return Store.Error("Ссылка недействительна", 404);
                if (store.AccountOf(body.Hwid) == owner) return Store.Error("Устройство уже в этом аккаунте");
                var device = store.Bind(body.Hwid, owner, "Друг");
                device.Friend = device.Pending = true;
                return Results.Ok(Done);
            }
        });

        app.MapPost("/api/friends/setup", (FriendSetupBody body) => store.OnAccount(body.Hwid, account =>
        {
            var friend = FriendsOf(account).FirstOrDefault(d => d.Id.ToString() == body.FriendId);
            if (friend == null) return Store.Error("Друг не найден", 404);
            friend.Name = body.Name;
            friend.LimitGb = body.LimitGb;
            friend.Pending = false;
            return Results.Ok(Done);
        }));

        app.MapPost("/api/invite", (HwidBody body, HttpRequest request) =>
        {
            lock (store.Gate)
            {
                var account = store.AccountOf(body.Hwid);
                if (account == null) return Results.Ok(new InviteResponse { Linked = false });
                if (account.InviteCode == null)
                {
                    account.InviteCode = Guid.NewGuid().ToString("N");
                    return Results.Ok(new InviteResponse { Linked = true, Status = "pending" });
                }
                return Results.Ok(new InviteResponse
                {
                    Linked = true,
                    Status = "ready",
                    PageUrl = $"{Store.BaseUrl(request)}/invite/{account.InviteCode}"
                });
            }
        });

        app.MapGet("/invite/{code}", (string code) =>
        {
            lock (store.Gate)
            {
                var account = store.Accounts.FirstOrDefault(a => a.InviteCode == code);
                if (account == null) return Results.NotFound();
                var link = $"eltator://connect/{account.FriendToken}";
                return Results.Content($"<html><body><h1>Приглашение в ELTATOR</h1><p>Установите ELTATOR и откройте ссылку <a href=\"{link}\">{link}</a>.</p></body></html>",
                    "text/html; charset=utf-8");
            }
        });
    }
}
