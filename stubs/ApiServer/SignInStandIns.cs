// Stand-ins for outside services this project cannot have: the Telegram bot, whose confirmation of a
// pair code a person (or a test) makes by hand, and the VK / Google sign-in page, served at the URL
// the app opens, with allow (a user id and name) and deny.
namespace ELTATOR.ApiServer;

public static class SignInStandIns
{
    public record TelegramConfirm(string Code, long TelegramId);

    public static void MapSignInStandIns(this WebApplication app, Store store, List<SignIn> signIns)
    {
        app.MapPost("/stub/telegram/confirm", (TelegramConfirm body) =>
        {
            if (body.TelegramId <= 0) return Store.Error("telegram_id_required");
            lock (store.Gate)
            {
                var signIn = AuthEndpoints.Pending(signIns, s => s.Code == body.Code);
                if (signIn == null) return Results.NotFound(new { error = "unknown_or_expired_code" });
                AuthEndpoints.Confirm(store, signIn, body.TelegramId, string.Empty);
                return Results.Ok(new { signIn.Status });
            }
        });

        app.MapGet("/stub/oauth/{state}", (string state) =>
        {
            lock (store.Gate)
            {
                var signIn = AuthEndpoints.Pending(signIns, s => s.Token == state && s.Code == null);
                if (signIn == null) return Html("<p>Ссылка недействительна.</p>", 404);
                var name = signIn.Provider == "vk" ? "ВКонтакте" : "Google";
                return Html($"""
                    <h1>{name}: вход в ELTATOR (заглушка)</h1>
                    <form method="post" action="/stub/oauth/{state}/allow">
                    <label>ID пользователя <input name="userId" value="1001"></label>
                    <label>Имя <input name="name" value="Пользователь"></label>
                    <button>Разрешить</button></form>
                    <form method="post" action="/stub/oauth/{state}/deny"><button>Отклонить</button></form>
                    """);
            }
        });

        app.MapPost("/stub/oauth/{state}/{answer}", async (string state, string answer, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (store.Gate)
            {
                var signIn = AuthEndpoints.Pending(signIns, s => s.Token == state && s.Code == null);
                if (signIn == null) return Html("<p>Ссылка недействительна.</p>", 404);
                if (answer == "deny")
                    signIn.Status = "access_denied";
                else if (answer == "allow" && long.TryParse(form["userId"], out var userId) && userId > 0)
                    AuthEndpoints.Confirm(store, signIn, userId, form["name"].ToString());
                else
                    return Html("<p>Неверный ответ.</p>", 400);
                return Html("<p>Готово. Вернитесь в приложение.</p>");
            }
        });
    }

    private static IResult Html(string body, int status = 200)
        => Results.Content($"<!doctype html><meta charset=\"utf-8\">{body}", "text/html; charset=utf-8", statusCode: status);
}
