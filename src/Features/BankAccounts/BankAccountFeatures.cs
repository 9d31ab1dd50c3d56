/*
 * Registers BankAccountService per request scope and maps the bank-account routes; both extension
 * methods return their argument so calls can be chained.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace TelvoBex.Features.BankAccounts;

public static class BankAccountFeatures
{
    public static IServiceCollection AddBankAccountFeatures(this IServiceCollection services)
    {
        services.AddScoped<BankAccountService>();
        return services;
    }

    public static IEndpointRouteBuilder MapBankAccountFeatures(this IEndpointRouteBuilder app)
    {
        app.MapBankAccountEndpoints();
        return app;
    }
}
