/*
 * Maps the /api/ledger routes. A status read uses the RequireAdminWhenReady filter. A download
 * returns the primary ledger bytes to an administrator. A restore takes a multipart upload plus a
 * recovery key, imports it through ICouponLedger, then asks for a restart and stops the host.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using TelvoBex.Application.Ledger;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Endpoints.Ledger;

/// <summary>
/// API e librit të kuponëve: statusi, shkarkimi, dhe rikthimi i një kopjeje me çelësin e rikuperimit.
/// Pas rikthimit të suksesshëm agjenti rinis veten.
/// </summary>
public static class LedgerEndpoints
{
    public static RouteGroupBuilder MapLedgerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/ledger").WithTags("Ledger");

        group.MapGet("", (ICouponLedger ledger) => Results.Ok(ledger.Status()))
             .WithName("LedgerStatus").RequireAdminWhenReady();

        group.MapGet("/download", (ICouponLedger ledger) =>
        {
            try
            {
                // ReadPrimaryBytes loads the whole file into memory. A missing file becomes a 404
                // with the exception message rather than an unhandled error.
                return Results.File(ledger.ReadPrimaryBytes(), "application/octet-stream", "coupon-ledger.sefledger");
            }
            catch (FileNotFoundException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status404NotFound);
            }
        })
        .WithName("LedgerDownload").RequireAdministrator();

        group.MapPost("/restore-upload", async (HttpRequest request, ICouponLedger ledger, IHostApplicationLifetime lifetime, CancellationToken ct) =>
        {
            // The form is never read unless the content type is form data, so a JSON or empty body
            // fails fast with 400.
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "Dërgo skedarin .sefledger si form-data." });
            }

            var form = await request.ReadFormAsync(ct);
            var file = form.Files["file"];
            var recoveryKey = form["recoveryKey"].ToString();
            // The file is checked before the key. A request missing both reports the file error
            // first.
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { error = "Zgjidhni skedarin .sefledger." });
            if (string.IsNullOrWhiteSpace(recoveryKey))
                return Results.BadRequest(new { error = "Çelësi i rikuperimit mungon." });

            await using var stream = file.OpenReadStream();
            // The whole upload is buffered in memory because ImportPrimary takes a byte array, not
            // a stream.
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct);

            try
            {
                // The restart request and host stop run only after a successful import. A rejected
                // key or invalid data leaves the running instance as it was.
                var imported = ledger.ImportPrimary(ms.ToArray(), recoveryKey);
                LocalProfileHost.RequestRestart();
                // StopApplication begins shutdown, but this handler still returns its OK result
                // with the imported count.
                lifetime.StopApplication();

                return Results.Ok(new { restored = true, count = imported });
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        })
        .WithName("LedgerRestoreUpload").RequireAdministrator();

        return group;
    }
}
