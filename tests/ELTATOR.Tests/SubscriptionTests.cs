/*
 * Drives the subscription view model and the payment API against one in-process server, shared by
 * every test in the class through IClassFixture. AccountApiTests.DeviceAsync supplies settings and
 * an API client for a bound device. A payment stays pending until the test marks it through the
 * /stub/payments route, and the checks then follow balance, expiry and history.
 */
using System.Net;
using ELTATOR.App.ViewModels;
using ELTATOR.Core.Services;

namespace ELTATOR.Tests;

public class SubscriptionTests : IClassFixture<StubServer>
{
    private readonly StubServer _server;

    public SubscriptionTests(StubServer server) => _server = server;

    /// <summary>
    /// Sets an order's status through the stub route; no request body is sent.
    /// </summary>
    private Task<HttpResponseMessage> MarkAsync(string orderId, string status)
        => _server.Http.PostAsync($"/stub/payments/{orderId}/{status}", null);

    [Fact]
    public async Task LoadData_fills_the_tariff_lists_and_history()
    {
        var (settings, api, _) = await AccountApiTests.DeviceAsync(_server, await _server.CreateAccountAsync());
        var order = (await api.CreatePaymentAsync(settings.Settings.Hwid, "gb_10"))!.OrderId;
        // UpdateTraffic(3, 10) should give the TrafficPercent of 30 that is checked below.
        settings.UpdateTraffic(3, 10);
        var vm = new SubscriptionViewModel(settings, api);

        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Equal(["combo_30", "combo_90"], vm.ComboTariffs.Select(t => t.Sku));
        Assert.Equal(["gb_10", "gb_50"], vm.GbTariffs.Select(t => t.Sku));
        Assert.Equal(["vpn_30"], vm.VpnTariffs.Select(t => t.Sku));
        Assert.True(vm.HasHistory);
        Assert.Equal(order, vm.PaymentHistory.Single().OrderId);
        Assert.Equal(30, vm.TrafficPercent);
    }

    [Fact]
    public async Task LoadData_on_an_unbound_hwid_still_lists_tariffs_without_history()
    {
        var settings = _server.NewSettings();
        var vm = new SubscriptionViewModel(settings, new ApiClient(settings));

        await vm.LoadDataCommand.ExecuteAsync(null);

        // Tariffs are listed even without a binding: two combo, two GB and one VPN SKU make the
        // five seen in the bound test.
        Assert.Equal(5, vm.ComboTariffs.Count + vm.GbTariffs.Count + vm.VpnTariffs.Count);
        Assert.False(vm.HasHistory);
        Assert.Empty(vm.PaymentHistory);
    }

    [Fact]
    public async Task A_payment_stays_pending_until_marked_and_a_paid_one_adds_its_traffic_and_days_once()
    {
        var (settings, api, _) = await AccountApiTests.DeviceAsync(_server, await _server.CreateAccountAsync(gb: 50, days: 30));
        var hwid = settings.Settings.Hwid;

        var payment = await api.CreatePaymentAsync(hwid, "combo_30");
        Assert.StartsWith(_server.BaseUrl + "/stub/pay/", payment!.ConfirmationUrl);
        Assert.Equal("pending", (await api.CheckPaymentStatusAsync(hwid, payment.OrderId))!.Status);
        // Before the payment is marked, the account still holds its initial 50 GB.
        Assert.Equal(50, (await api.CheckLinkStatus(hwid))!.RemainingGb);

        (await MarkAsync(payment.OrderId, "succeeded")).EnsureSuccessStatusCode();
        // A second mark of the same order is refused with 409, so the package is credited only
        // once.
        Assert.Equal(HttpStatusCode.Conflict, (await MarkAsync(payment.OrderId, "succeeded")).StatusCode);

        Assert.Equal("succeeded", (await api.CheckPaymentStatusAsync(hwid, payment.OrderId))!.Status);
        var status = await api.CheckLinkStatus(hwid);
        // The initial 50 GB plus the 50 GB of combo_30 gives 100 remaining and total, and 30
        // initial days plus 30 put expiry about 60 days out, which is checked with a one-day
        // margin.
        Assert.Equal(100, status!.RemainingGb);
        Assert.Equal(100, status.TotalGb);
        Assert.InRange(DateTime.Parse(status.ExpiresAt), DateTime.UtcNow.AddDays(59), DateTime.UtcNow.AddDays(61));
        var history = await api.GetPaymentHistoryAsync(hwid, 20);
        // The history entry should show the paid status, the price of 299 and the tariff title as
        // the server returns them.
        Assert.Equal(("succeeded", 299m, "50 ГБ + 30 дней"), (history.Single().Status, history.Single().Amount, history.Single().Title));
    }
}
