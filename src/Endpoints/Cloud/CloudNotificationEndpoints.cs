/*
 * Serves the operator-facing cloud notification inbox and a limited update manifest under
 * /api/cloud. The notification list supports long polling: a client that sends the last version it
 * saw as `since` is held until the inbox changes or the wait expires, then gets the current
 * version and list to send back next time. Marking a notification read removes it locally first
 * and then sends a best-effort read receipt to the cloud. The manifest route has no EndpointAccess
 * wrapper and reports every failure as 404.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Application.Cloud;
using TelvoBex.Cloud;
using TelvoBex.Endpoints.Security;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Endpoints.Cloud;

public static class CloudNotificationEndpoints
{
    public static RouteGroupBuilder MapCloudNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/cloud")
            .WithTags("Cloud");

        // Operator-level: reading and dismissing notifications
        EndpointAccess.RequireOperator(group
            .MapGet("/notifications", async (
                long? since,
                int? wait,
                CloudNotificationInbox inbox,
                CancellationToken ct) =>
            {
                if (since is { } known)
                {
                    // The wait is clamped to 0–30 seconds: wait=90 waits at most 30 s, a missing
                    // or negative wait gives 0, so the call returns at once.
                    await inbox.WaitForChangeAsync(
                        known,
                        TimeSpan.FromSeconds(Math.Clamp(wait ?? 0, 0, 30)),
                        ct);
                }

                (long version, IReadOnlyList<CloudNotification> notifications) = inbox.Snapshot();

                return Results.Ok(new { version, notifications });
            })
            .WithName("GetCloudNotifications"));

        EndpointAccess.RequireOperator(group
            .MapPost("/notifications/{id:guid}/read", async (
                Guid id,
                CloudNotificationInbox inbox,
                ICloudClient cloud,
                IFiscalKeyStore keys,
                CancellationToken ct) =>
            {
                // Local removal happens before the cloud call, so a failed or slow receipt cannot
                // undo the dismissal.
                inbox.Remove(id);

                // Server-side read receipt too; best-effort, never blocks
                // the local dismissal
                try
                {
                    // Without stored metadata or a CloudDeviceId the server receipt is skipped.
                    if (keys.ReadMetadata()?.CloudDeviceId is { } myDevice)
                    {
                        await cloud.MarkNotificationReadAsync(myDevice, id, ct);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }

                return Results.Ok(new { success = true });
            })
            .WithName("ReadCloudNotification"));

        group.MapGet("/update-manifest", async (
                ICloudClient cloud, IFiscalKeyStore keys, CancellationToken ct) =>
        {
            try
            {
                // Checks run in order and short-circuit: a disabled cloud client, a missing device
                // id, or a null manifest each end in 404 without the later steps.
                if (!cloud.IsEnabled
                    || keys.ReadMetadata()?.CloudDeviceId is not { } myDevice
                    || await cloud.GetLimitedUpdateManifestAsync(myDevice, ct) is not { } manifest)
                {
                    return Results.NotFound();
                }

                return Results.Json(manifest);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // cloud unreachable → not "available", never an error page
                return Results.NotFound();
            }
        })
        .WithName("GetLimitedUpdateManifest");

        return group;
    }
}
