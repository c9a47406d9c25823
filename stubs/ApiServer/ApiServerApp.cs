namespace ELTATOR.ApiServer;

/// <summary>Builds the stand-in server; tests start it in-process on a free loopback port.</summary>
public static class ApiServerApp
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var store = new Store(Path.Combine(AppContext.BaseDirectory, "Data"));
        app.MapStubEndpoints(store);
        app.MapConfigEndpoints(store);
        app.MapMessageEndpoints(store);
        app.MapAccountEndpoints(store);
        app.MapPaymentEndpoints(store);
        app.MapAuthEndpoints(store);
        app.MapSessionEndpoints(store);
        return app;
    }
}
