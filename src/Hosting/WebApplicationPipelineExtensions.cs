/*
 * Builds the request pipeline in this order: error capture, a handler that turns lockouts into 429
 * responses, CORS, static files, the accounting gate when the profile is an accounting one, and
 * the HTTP audit. In development it also maps the OpenAPI document and the Scalar reference.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Scalar.AspNetCore;
using TelvoBex.Features.Accounting;

namespace TelvoBex.Hosting;

public static class WebApplicationPipelineExtensions
{
    public static WebApplication UseTelvoBexPipeline(this WebApplication app)
    {
        Features.Diagnostics.ErrorCaptureMiddleware.UseErrorCapture(app);

        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (TelvoBex.Infrastructure.Security.AttemptsLockedException ex)
                when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                // Retry-After is given in whole seconds rounded up, so 12.3 seconds becomes 13;
                // once the response has started, the exception is not caught here.
                context.Response.Headers.RetryAfter = ((int)Math.Ceiling(ex.RetryAfter.TotalSeconds)).ToString();
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });

        app.UseCors();
        app.UseStaticFiles();

        // GetService returns null when no profile is registered, and the gate is then skipped.
        var profile = app.Services.GetService<AgentProfile>();
        if (profile is { IsAccounting: true })
            app.UseAccountingGate(app.Environment.IsDevelopment());

        app.UseHttpAudit();

        if (app.Environment.IsDevelopment())
        {
            app.MapOpenApi("/openapi/{documentName}.json");
            app.MapScalarApiReference(options => options.WithTitle("telvobex").WithDefaultHttpClient(Scalar.AspNetCore.ScalarTarget.CSharp, Scalar.AspNetCore.ScalarClient.HttpClient));
        }

        return app;
    }
}
