/*
 * Registers SalesInvoiceService as scoped, one instance per request scope, and hands route mapping
 * to SalesInvoiceEndpoints. Both methods return their argument so the calls can be chained.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>DI registration + HTTP wiring for the sales-invoice family.</summary>
public static class SalesInvoiceFeatures
{
    public static IServiceCollection AddSalesInvoiceFeatures(this IServiceCollection services)
    {
        services.AddScoped<SalesInvoiceService>();
        return services;
    }

    public static IEndpointRouteBuilder MapSalesInvoiceFeatures(this IEndpointRouteBuilder app)
    {
        SalesInvoiceEndpoints.MapSalesInvoiceEndpoints(app);
        return app;
    }
}
