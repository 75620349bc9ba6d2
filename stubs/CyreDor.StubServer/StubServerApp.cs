// Stand-in host for CyreDor's online servers: builds the web app and maps each stand-in to the
// path that activation-config.json points at.
using Microsoft.AspNetCore.Builder;

namespace CyreDor.StubServer;

public static class StubServerApp
{
    public const string ActivationPath = "/cyredor-activate";
    public const string AdminPath = "/cyredor-admin-licenses";
    public const string PaymentProofPath = "/payment-proof";
    public const string PremiumPaymentPath = "/premium-payment";
    public const string SyncPath = "/sync";

    /// <summary>
    /// Builds the stand-in; pass "--urls http://127.0.0.1:0" for a free loopback port.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSingleton<SyncStore>();

        var app = builder.Build();
        LicenceServerStub.Map(app);
        BillingStub.Map(app);
        SyncServerStub.Map(app, app.Configuration["SyncServer:Secret"] ?? string.Empty);
        return app;
    }
}
