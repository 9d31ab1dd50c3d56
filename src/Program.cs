using TelvoBex.Endpoints;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

// The agent listens on the port the public coupon page names (PublicCouponOptions' loopback BaseUrl).
var port = new Uri(new PublicCouponOptions().BaseUrl).Port;

try
{
    // A local-profile switch, a backup restore or a ledger import asks for a restart and stops the
    // host; the loop then builds the app again so it reopens the (new) data folders.
    do
    {
        var builder = WebApplication.CreateBuilder(ServiceMode.Options(args));
        ServiceMode.Configure(builder);
        LoopbackListenGuard.BindLoopback(builder, port, TelvoBexOptions.SectionName + ":" + nameof(TelvoBexOptions.AllowNonLoopback));

        var development = builder.Environment.IsDevelopment();
        builder.Host.UseDefaultServiceProvider(options =>
        {
            options.ValidateScopes = development;
            options.ValidateOnBuild = development;
        });

        builder.Services.AddTelvoBexServices(builder.Configuration, builder.Environment);

        await using var app = builder.Build();
        await app.InitializeTelradorDatabaseAsync();
        // The pipeline also maps the OpenAPI document and the Scalar explorer in Development.
        app.UseTelvoBexPipeline();
        app.MapTelvoBexEndpoints();
        await app.RunAsync();
    }
    while (LocalProfileHost.ConsumeRestart());
}
catch (Exception ex) when (ex is not HostAbortedException)
{
    StartupFailure.Report(ex);
    Environment.ExitCode = 1;
}

public partial class Program;
