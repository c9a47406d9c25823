// Stand-in for the ELTATOR server's sign-in: pair codes, browser sign-ins and bindings; in memory.
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

/// <summary>A pair code or a browser sign-in, waiting for the outside party (bot or sign-in page).</summary>
public class SignIn
{
    public string Token { get; } = Guid.NewGuid().ToString("N");
    public string? Code { get; init; }
    /// <summary>telegram, vk or google.</summary>
    public string Provider { get; init; } = "telegram";
    public string Hwid { get; init; } = string.Empty;
    public bool Link { get; init; }
    /// <summary>When linking: the account the device asked for.</summary>
    public string? Uuid { get; init; }
    public DateTime ExpiresAt { get; set; } = DateTime.UtcNow.AddMinutes(5);
    public string Status { get; set; } = "pending";
    public LinkStatusResponse? Account { get; set; }
}

/// <summary>Sign-in: pair codes, VK / Google sign-ins and their results.</summary>
public static class AuthEndpoints
{
    public record PairRequest(string Code, string Hwid, string? Uuid);
    public record OAuthRequest(string Provider, string Hwid, string Mode, string? Uuid);
    public record CodeRequest(string Code);

    public static void MapAuthEndpoints(this WebApplication app, Store store)
    {
        var signIns = new List<SignIn>();

        app.MapPost("/api/auth/pair", (PairRequest body) =>
        {
            lock (store.Gate)
            {
                if (body.Code.Length != 8 || !body.Code.All(char.IsAsciiDigit)) return Store.Error("bad_code");
                if (Pending(signIns, s => s.Code == body.Code) != null) return Store.Error("code_in_use");
                var signIn = new SignIn { Code = body.Code, Hwid = body.Hwid, Link = body.Uuid != null, Uuid = body.Uuid };
                signIns.Add(signIn);
                return Results.Ok(new PairRegistrationResponse { PairToken = signIn.Token });
            }
        });

        app.MapPost("/api/auth/oauth", (OAuthRequest body, HttpRequest request) =>
        {
            if (body.Provider is not ("vk" or "google")) return Store.Error("unknown_provider");
            lock (store.Gate)
            {
                var signIn = new SignIn { Provider = body.Provider, Hwid = body.Hwid, Link = body.Mode == "link", Uuid = body.Uuid };
                signIns.Add(signIn);
                return Results.Ok(new OAuthStartResponse
                {
                    State = signIn.Token,
                    Url = $"{Store.BaseUrl(request)}/stub/oauth/{signIn.Token}"
                });
            }
        });

        app.MapGet("/api/auth/status/{token}", (string token) =>
        {
            lock (store.Gate)
            {
                Expire(signIns);
                var signIn = signIns.FirstOrDefault(s => s.Token == token);
                if (signIn == null) return Results.NotFound(new { error = "unknown_sign_in" });
                return Results.Ok(new SignInStatusResponse { Status = signIn.Status, Account = signIn.Account });
            }
        });

        // By hand: ends a pair code's five-minute life now.
        app.MapPost("/stub/pair/expire", (CodeRequest body) =>
        {
            lock (store.Gate)
            {
                var signIn = Pending(signIns, s => s.Code == body.Code);
                if (signIn == null) return Results.NotFound(new { error = "unknown_code" });
                signIn.ExpiresAt = DateTime.UtcNow;
                return Results.Ok();
            }
        });

        app.MapSignInStandIns(store, signIns);
    }

    /// <summary>The matching sign-in still waiting (those past their lifetime become "expired" first).</summary>
    public static SignIn? Pending(List<SignIn> signIns, Func<SignIn, bool> match)
    {
        Expire(signIns);
        return signIns.FirstOrDefault(s => s.Status == "pending" && match(s));
    }

    private static void Expire(List<SignIn> signIns)
    {
        foreach (var s in signIns.Where(s => s.Status == "pending" && s.ExpiresAt <= DateTime.UtcNow))
            s.Status = "expired";
    }

    /// <summary>
    /// The bot or the sign-in page has confirmed the user: a login signs in to the account of that
    /// user (a new one for a new user) and binds the hwid; a link adds the method to the device's account.
    /// </summary>
    public static void Confirm(Store store, SignIn signIn, long userId, string name)
    {
        var owner = store.Accounts.FirstOrDefault(a => IdOf(a, signIn.Provider) == userId);
        var account = signIn.Link ? store.AccountOf(signIn.Hwid) : owner;
        if (signIn.Link)
        {
            signIn.Status =
                account == null || account.Uuid != signIn.Uuid ? "account_changed" :
                owner != null && owner != account ? "account_conflict" :
                IdOf(account, signIn.Provider) is var id && id != 0 && id != userId ? "provider_already_linked" :
                "ok";
            if (signIn.Status != "ok") return;
        }
        // A new user starts with a trial.
        account ??= store.CreateAccount(10, 7);
        switch (signIn.Provider)
        {
            case "vk": account.VkUserId = userId; account.VkName = name; break;
            case "google": account.GoogleUserId = userId; account.GoogleName = name; break;
            default: account.TelegramId = userId; break;
        }
        if (!signIn.Link) store.Bind(signIn.Hwid, account, "PC");
        signIn.Status = "ok";
        signIn.Account = Store.Status(account);
    }

    private static long IdOf(Account account, string provider) => provider switch
    {
        "vk" => account.VkUserId,
        "google" => account.GoogleUserId,
        _ => account.TelegramId
    };
}
