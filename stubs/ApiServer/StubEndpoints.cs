namespace ELTATOR.ApiServer;

/// <summary>By-hand endpoints of the stand-in: what a person (or a test) does in place of the real server's admin.</summary>
public static class StubEndpoints
{
    public record NewAccount(double Gb = 50, int Days = 30);
    public record BindRequest(string Hwid, int AccountId, string Name = "PC");

    public static void MapStubEndpoints(this WebApplication app, Store store)
    {
        app.MapPost("/stub/accounts", (NewAccount body) =>
        {
            lock (store.Gate)
            {
                var account = store.CreateAccount(body.Gb, body.Days);
                return Results.Ok(new { account.Id, account.Uuid });
            }
        });

        app.MapPost("/stub/bind", (BindRequest body) =>
        {
            lock (store.Gate)
            {
                var account = store.Accounts.FirstOrDefault(a => a.Id == body.AccountId);
                if (account == null) return Results.NotFound(new { error = "account_not_found" });
                var device = store.Bind(body.Hwid, account, body.Name);
                return Results.Ok(new { DeviceId = device.Id });
            }
        });
    }
}
