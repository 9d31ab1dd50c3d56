/*
 * Maps the /api/backup routes that list, create, download and restore backups through
 * IBackupService, and puts every route behind RequireAdministratorWhenReady. The two restore
 * routes differ only in where the package comes from: a stored file name in a JSON body, or
 * uploaded bytes in form data. Both pass into the shared Restore helper, which checks the recovery
 * key, chooses the source and turns service exceptions into HTTP status codes.
 */
using Microsoft.Net.Http.Headers;
using TelvoBex.Application.Backup;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Backup;

public static class BackupEndpoints
{
    public static RouteGroupBuilder MapBackupEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/backup").WithTags("Backup");

        // The list is wrapped in a "data" property instead of being returned as a bare array.
        group.MapGet("", (IBackupService backups) => Results.Ok(new
        {
            data = backups.List(),
        })).RequireAdministratorWhenReady().WithName("ListFiscalBackups");

        group.MapPost("", async (IBackupService backups, CancellationToken ct) =>
        {
            try
            {
                var result = await backups.CreateAsync(ct);
                return Results.Ok(result.Info);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or IOException)
            {
                return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
        }).RequireAdministratorWhenReady().WithName("CreateFiscalBackup");

        group.MapGet("/{fileName}", (string fileName, IBackupService backups) =>
        {
            try
            {
                // The whole backup is read into memory and returned at once, with range requests
                // turned off.
                var bytes = backups.ReadFile(fileName);
                return Results.File(
                    bytes,
                    "application/octet-stream",
                    Path.GetFileName(fileName),
                    enableRangeProcessing: false);
            }
            catch (Exception ex) when (ex is ArgumentException or FileNotFoundException)
            {
                return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status404NotFound);
            }
        }).RequireAdministratorWhenReady().WithName("DownloadFiscalBackup");

        group.MapPost("/restore", async (
            RestoreBackupRequest body,
            IBackupService backups,
            CancellationToken ct) => await Restore(backups, body.FileName, body.RecoveryKey, body.Force, null, ct))
            .RequireAdministratorWhenReady().WithName("RestoreFiscalBackupLocal");

        group.MapPost("/restore-upload", async (HttpRequest request, IBackupService backups, CancellationToken ct) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { message = "Dërgo skedarin .sefbackup si form-data." });
            var form = await request.ReadFormAsync(ct);
            var file = form.Files["file"];
            var recoveryKey = form["recoveryKey"].ToString();
            // Only a value of "true", in any letter case, enables force; a missing field or values
            // such as "1" give false.
            var force = string.Equals(form["force"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { message = "Zgjidhni skedarin .sefbackup." });
            // The upload is copied fully into memory and passed as bytes, with a null file name.
            await using var stream = file.OpenReadStream();
            await using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct);
            return await Restore(
                backups,
                null,
                recoveryKey,
                force,
                ms.ToArray(),
                ct);
        }).RequireAdministratorWhenReady().DisableAntiforgery().WithName("RestoreFiscalBackupUpload");

        return group;
    }

    private static async Task<IResult> Restore(
        IBackupService backups,
        string? fileName,
        string recoveryKey,
        bool force,
        byte[]? package,
        CancellationToken ct)
    {
        // A blank recovery key is rejected before any call to the service.
        if (string.IsNullOrWhiteSpace(recoveryKey))
            return Results.BadRequest(new { message = "Vendos recovery key-n e ruajtur në letër/USB." });

        try
        {
            BackupRestoreResult result;
            // Uploaded bytes take priority over a file name, and an empty array falls through to
            // the file-name check.
            if (package is { Length: > 0 })
                result = await backups.RestoreBytesAsync(package, recoveryKey, force, ct);
            else if (!string.IsNullOrWhiteSpace(fileName))
                result = await backups.RestoreFileAsync(fileName, recoveryKey, force, ct);
            else
                return Results.BadRequest(new { message = "Zgjidhni një kopje rezervë." });

            return Results.Ok(new
            {
                restarting = result.Restarting,
                couponNumber = result.Manifest.CouponNumber,
                couponCount = result.Manifest.CouponCount,
                manifestCreatedAt = result.Manifest.CreatedAt,
            });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { message = ex.Message, revalidate = true }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or InvalidDataException or ArgumentException or FileNotFoundException)
        {
            return Results.Json(new { message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
    }
}

/// <summary>
/// Force defaults to false when it is left out of the JSON body.
/// </summary>
internal sealed record RestoreBackupRequest(string FileName, string RecoveryKey, bool Force = false);
