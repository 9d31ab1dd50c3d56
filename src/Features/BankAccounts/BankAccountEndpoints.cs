/*
 * Exposes list, create and update routes for bank accounts under /api/bank-accounts, each handing
 * the work to BankAccountService. Listing is gated by RequireOperator and both writes by
 * RequireAdmin, and the writes pass the current session's operator id along. An ArgumentException
 * from the service becomes a 400 carrying its message, and a null result from update becomes a
 * 404.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.BankAccounts;

public static class BankAccountEndpoints
{
    public static IEndpointRouteBuilder MapBankAccountEndpoints(this IEndpointRouteBuilder app)
    {
        // List/create/update bank accounts — gated by the `sales-invoices` module.
        var group = app.MapGroup("/api/bank-accounts")
            .WithTags("BankAccounts")
            .RequireModule("sales-invoices");
        // activeOnly is an optional query value; when it is absent, false is passed to the
        // service.
        group.MapGet("", async (bool? activeOnly, BankAccountService accounts, CancellationToken ct) =>
            Results.Ok(await accounts.ListAsync(activeOnly ?? false, ct)))
            .RequireOperator().WithName("ListBankAccounts");
        group.MapPost("", async (UpsertBankAccountRequest body, HttpContext http,
                BankAccountService accounts, CancellationToken ct) =>
        {
            try
            {
                var created = await accounts.CreateAsync(body, OperatorOf(http), ct);
                // Answers 201 with a Location path built from the new account's id.
                return Results.Created($"/api/bank-accounts/{created.Id}", created);
            }
            catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        }).RequireAdmin().WithName("CreateBankAccount");
        group.MapPut("/{id:guid}", async (Guid id, UpsertBankAccountRequest body, HttpContext http,
                BankAccountService accounts, CancellationToken ct) =>
        {
            try
            {
                var updated = await accounts.UpdateAsync(id, body, OperatorOf(http), ct);
                return updated is null ? Results.NotFound() : Results.Ok(updated);
            }
            catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        }).RequireAdmin().WithName("UpdateBankAccount");
        return app;
    }

    /// <summary>
    /// Yields null when there is no current session, so the service gets a null operator id instead
    /// of an exception.
    /// </summary>
    private static Guid? OperatorOf(HttpContext http) => EndpointAccess.CurrentSession(http)?.Operator.Id;
}
