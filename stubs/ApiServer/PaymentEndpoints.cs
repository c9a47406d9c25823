// Tariffs, payments and payment history. The payment provider cannot be had, so its part here is
// a stand-in: its "payment page" is a plain page on this server, and a payment stays pending until
// someone calls POST /stub/payments/{orderId}/succeeded (or /canceled) by hand. Nothing marks it
// paid by itself.
using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

public static class PaymentEndpoints
{
    public record NewPayment(string Hwid, string Sku);

    public static void MapPaymentEndpoints(this WebApplication app, Store store)
    {
        var tariffs = store.ReadData<List<TariffItem>>("tariffs.json");

        app.MapGet("/api/tariffs", () => Results.Ok(tariffs));

        app.MapGet("/api/payments", (string hwid, int count) => store.OnAccount(hwid, account => Results.Ok(
            store.Payments.Where(p => p.AccountId == account.Id).Reverse().Take(count).Select(p => new PaymentHistoryItem
            {
                OrderId = p.OrderId,
                Title = p.Tariff.Title,
                Amount = p.Tariff.Price,
                Status = p.Status,
                CreatedAt = p.CreatedAt
            }).ToList())));

        app.MapPost("/api/payments", (NewPayment body, HttpRequest request) => store.OnAccount(body.Hwid, account =>
        {
            var tariff = tariffs.FirstOrDefault(t => t.Sku == body.Sku);
            if (tariff == null) return Store.Error("Тариф не найден");
            var payment = new Payment { AccountId = account.Id, Tariff = tariff };
            store.Payments.Add(payment);
            return Results.Ok(new PaymentResponse
            {
                OrderId = payment.OrderId,
                ConfirmationUrl = $"{Store.BaseUrl(request)}/stub/pay/{payment.OrderId}"
            });
        }));

        app.MapGet("/api/payments/{orderId}", (string orderId, string hwid) => store.OnAccount(hwid, account =>
        {
            var payment = store.Payments.FirstOrDefault(p => p.OrderId == orderId && p.AccountId == account.Id);
            return payment == null ? Store.Error("Платёж не найден", 404) : Results.Ok(new PaymentStatusResponse { Status = payment.Status });
        }));

        app.MapGet("/stub/pay/{orderId}", (string orderId) =>
        {
            lock (store.Gate)
            {
                var payment = store.Payments.FirstOrDefault(p => p.OrderId == orderId);
                if (payment == null) return Results.NotFound();
                return Results.Content(
                    $"<html><body><h1>Оплата (стенд)</h1><p>{payment.Tariff.Title}: {payment.Tariff.Price} ₽, статус: {payment.Status}</p>" +
                    $"<form method=\"post\" action=\"/stub/payments/{orderId}/succeeded\"><button>Оплатить</button></form>" +
                    $"<form method=\"post\" action=\"/stub/payments/{orderId}/canceled\"><button>Отменить</button></form></body></html>",
                    "text/html; charset=utf-8");
            }
        });

        app.MapPost("/stub/payments/{orderId}/{status}", (string orderId, string status) =>
        {
            if (status is not ("succeeded" or "canceled")) return Store.Error("Неизвестный статус");
            lock (store.Gate)
            {
                var payment = store.Payments.FirstOrDefault(p => p.OrderId == orderId);
                if (payment == null) return Store.Error("Платёж не найден", 404);
                if (payment.Status != "pending") return Store.Error("Платёж уже завершён", 409);
                payment.Status = status;
                if (status == "succeeded")
                {
                    var account = store.Accounts.First(a => a.Id == payment.AccountId);
                    account.RemainingGb += payment.Tariff.Gb;
                    account.TotalGb += payment.Tariff.Gb;
                    if (payment.Tariff.Days > 0)
                        account.ExpiresAt = (account.ExpiresAt > DateTime.UtcNow ? account.ExpiresAt : DateTime.UtcNow).AddDays(payment.Tariff.Days);
                }
                return Results.Ok(new PaymentStatusResponse { Status = status });
            }
        });
    }
}
