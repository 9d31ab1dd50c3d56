using TelvoBex.Application.Coupons;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Debts;

/// <summary>
/// Registers and maps the debts module: the debt ledger service (also the sale check and the
/// coupon follow-up of sales on account) and its routes under <c>/api/debts</c>.
/// </summary>
public static class DebtFeatures
{
    public static IServiceCollection AddDebtFeatures(this IServiceCollection services)
    {
        services.AddScoped<DebtService>();
        // One instance per scope for all three roles: the amount checked in CheckSaleAsync is
        // written by SaleIssuedAsync on the same instance.
        services.AddScoped<ISaleCheck>(sp => sp.GetRequiredService<DebtService>());
        services.AddScoped<ICouponFollowUp>(sp => sp.GetRequiredService<DebtService>());
        return services;
    }

    public static IEndpointRouteBuilder MapDebtFeatures(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/debts").WithTags("Debts").RequireModule("debts");

        group.MapGet("", async (DebtService debts, CancellationToken ct) =>
            Results.Ok(await debts.ListAsync(ct))).RequireOperator().WithName("ListDebts");
        group.MapGet("/{partnerId:guid}", async (Guid partnerId, DebtService debts, CancellationToken ct) =>
            await debts.AccountAsync(partnerId, ct) is { } account ? Results.Ok(account) : Results.NotFound())
            .RequireOperator().WithName("GetDebtAccount");
        group.MapGet("/{partnerId:guid}/credit", async (Guid partnerId, DebtService debts, CancellationToken ct) =>
            await debts.CreditAsync(partnerId, ct) is { } credit ? Results.Ok(credit) : Results.NotFound())
            .RequireOperator().WithName("GetCustomerCredit");

        // Allowing a customer to buy on account and setting the limit is the owner's decision.
        group.MapPut("/{partnerId:guid}/credit",
            (Guid partnerId, SetCustomerCreditRequest body, HttpContext http, DebtService debts, CancellationToken ct) =>
                Run(() => debts.SetCreditAsync(partnerId, body, Op(http), ct))).RequireAdmin().WithName("SetCustomerCredit");
        // Payments are taken at the till; reversing one is for the admin.
        group.MapPost("/{partnerId:guid}/payments",
            (Guid partnerId, DebtPaymentRequest body, HttpContext http, DebtService debts, CancellationToken ct) =>
                Run(() => debts.PayAsync(partnerId, body, Op(http), ct))).RequireScreen("till").WithName("PayDebt");
        group.MapPost("/entries/{entryId:guid}/reverse",
            (Guid entryId, DebtReverseRequest body, HttpContext http, DebtService debts, CancellationToken ct) =>
                Run(() => debts.ReverseAsync(entryId, body, Op(http), ct))).RequireAdmin().WithName("ReverseDebtPayment");

        return app;
    }

    static Guid? Op(HttpContext http) => http.CurrentSession()?.Operator.Id;

    /// <summary>Null gives 404, an ArgumentException 400 with its message.</summary>
    static async Task<IResult> Run<T>(Func<Task<T?>> work) where T : class
    {
        try
        {
            return await work() is { } result ? Results.Ok(result) : Results.NotFound();
        }
        catch (ArgumentException e)
        {
            return Results.BadRequest(new { error = e.Message });
        }
    }
}
