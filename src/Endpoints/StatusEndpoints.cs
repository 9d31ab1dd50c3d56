using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TelvoBex.Atk;
using TelvoBex.Application.Integrity;
using TelvoBex.Application.Onboarding;
using TelvoBex.Application.Outages;
using TelvoBex.Application.Outbox;
using TelvoBex.Application.Licensing;
using TelvoBex.Application.Setup;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Printing;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Endpoints.Integrity;
using TelvoBex.Endpoints.Security;
using TelvoBex.Hosting;
using TelvoBex.Persistence;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Endpoints;

public static class StatusEndpoints
{
    public static RouteGroupBuilder MapStatusEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api").WithTags("Status");

        // Sets the Windows clock from the SIATK time reference.
        //
        // Admin-only because it changes a Windows system setting; refused while we have no fresh
        // reference, because "set it to a slightly older stale value" is not a fix.
        group.MapPost("/status/clock/sync", async (
            SiatkClockSync siatk, ITelradorClock clock, TelradorDbContext db, ILoggerFactory loggers,
            CancellationToken ct) =>
        {
            if (!clock.Sync.Fresh)
                return Results.Conflict(new { error =
                    "Nuk ka orë të freskët nga SIATK. Lidhuni me internet dhe provoni përsëri." });

            // Taken before the set so the audit row and response can show how far the clock moved;
            // changedSeconds is positive when the clock was behind, e.g. 90 when it ran a minute
            // and a half slow.
            var before = DateTimeOffset.UtcNow;
            // The reference time already includes the SIATK offset, so this is the value the OS
            // clock is moved to.
            var target = clock.UtcNow;
            // On failure the Windows error text goes back as the conflict body and nothing is
            // audited or re-seeded.
            if (!WindowsSystemClock.TrySet(target, out var error))
                return Results.Conflict(new { error });

            // Re-seed from the same reference right away instead of waiting for the next poll.
            siatk.Observe(target);

            // Written only after the clock actually changed, so every audit row stands for a real
            // change.
            db.AuditLogs.Add(new AuditLog
            {
                Action = "Clock.OsTimeSetFromSiatk",
                EntityType = "Clock",
                Details = $"before={before:u}|after={target:u}|changedSeconds={(target - before).TotalSeconds:0}",
                // Recording both times matters if anyone ever asks why something looks out of order later.
                At = target,
            });
            await db.SaveChangesAsync(ct);

            var logs = loggers.CreateLogger("TelvoBex.Clock");
            logs.LogWarning("Windows clock set to SIATK time by an Admin: {Before} → {After}", before, target);
            return Results.Ok(new { ok = true, before, after = target, changedSeconds = (target - before).TotalSeconds });
        })
            .WithName("SetOsClockFromSiatk")
            .RequireAdmin();

        // Stays reachable while the licence is revoked: this is the only way a revoked licence can
        // come back. The key is the credential.
        group.MapPost("/license/reactivate", async (ReactivateRequest? body,
            ILicenseReactivationService reactivation, ILoggerFactory logs, CancellationToken ct) =>
        {
            // A missing body passes a null key on to the service, which reports it as an argument
            // or reactivation error.
            try { return Results.Ok(await reactivation.ReactivateAsync(body?.ProductKey, ct)); }
            catch (ReactivationException ex) { return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: ex.StatusCode); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (Exception ex)
            {
                logs.CreateLogger("Reactivate").LogError(ex, "Reactivation failed");
                // Deliberately not ex.Message: a DNS/TLS stack trace says nothing to the person at the till.
                return Results.Json(new { error = "Nuk u arrit serveri i DalroNix. Kontrolloni internetin dhe provoni përsëri." }, statusCode: StatusCodes.Status502BadGateway);
            }
        }).WithName("ReactivateLicense").OpenWhenRevoked();

        group.MapGet("/status", async (
            IAtkClient atk, TelradorDbContext db, IFiscalSigner signer, IFiscalKeyStore keys, IReceiptPrinter printer,
            IOptions<CloudOptions> cloudOptions, ILicenseService license, CloudRuntimeState cloudState,
            AtkRuntimeState runtime, ITechnicalOutageService outages, ITelradorClock clock,
            IFiscalIntegrityGuard integrityGuard, FiscalIntegrityState integrityState,
            IOnboardingService onboarding, LocalDataDirectory paths, OutboxSignal outboxSignal,
            IVatRegistrationService vatRegistration, AgentProfile profile,
            CancellationToken ct) =>
        {
            var integrity = await integrityGuard.CheckAsync(ct);

            // Cheap local check: without any network at all there is no point pinging ATK.
            var networkAvailable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

            // Stays null only until one branch below assigns it; every later read assumes it was
            // set.
            AtkApiResult<object>? ping = null;
            if (!networkAvailable)
            {
                // Status code 0 marks a result that never reached ATK, as opposed to an HTTP
                // reply.
                ping = new AtkApiResult<object>(false, 0, null, "Pa lidhje rrjeti (Wi-Fi/kabllo).", null);
            }
            else
            {
                try
                {
                    // Linked to the request token so an abandoned poll also stops the ping.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Short, because this endpoint is polled by the UI and must stay responsive.
                    cts.CancelAfter(TimeSpan.FromSeconds(2));
                    ping = await atk.PingAsync(cts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    ping = new AtkApiResult<object>(false, 0, null, AtkAvailability.Describe(ex), null);
                }
            }

            // Only touch the database when the file exists and the integrity check could read it.
            var databaseReadable = File.Exists(paths.DatabasePath)
                && integrity.Code != FiscalIntegrityRules.DbUnreadable;

            if (databaseReadable)
            {
                try
                {
                    // Forced offline is checked first so it wins even when the ping succeeded.
                    if (runtime.ForceOffline)
                        await outages.NoteUnreachableAsync("ATK forced offline (development).", "Forced", ct);
                    else if (!ping.Ok)
                        await outages.NoteUnreachableAsync(ping.Error ?? "ATK i paarritshëm", "Internet", ct);
                    else
                    {
                        // Closes any open outage; a restore with nothing open is expected on each
                        // healthy poll.
                        await outages.NoteRestoredAsync(ct);
                        // SIATK is reachable: wake the drain loop now instead of making the queued
                        // receipts wait out its idle poll.
                        outboxSignal.Notify();
                    }
                }
                catch
                {
                    // Never let status reporting depend on the health of the outages log.
                }
            }

            var outboxCount = 0;
            object? catalog = null;
            TechnicalOutageDto? openOutage = null;
            if (databaseReadable)
            {
                try
                {
                    // Exclude Done: it's terminal and grows one row per issued receipt forever. Failed
                    // still counts: it's the "needs attention" bucket and the drain loop keeps retrying it.
                    outboxCount = await db.OutboxItems.CountAsync(
                        x => x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed, ct);
                    // Read after the outage note above, so a just-closed outage is no longer
                    // returned.
                    openOutage = await outages.GetOpenAsync(ct);

                    // Catalogue counts, so support can see at a glance whether a table is empty.
                    var vatCount      = await db.VatRates.CountAsync(ct);
                    var unitCount     = await db.UnitsOfMeasure.CountAsync(ct);
                    var categoryCount = await db.Categories.CountAsync(ct);
                    var businessCount = await db.Businesses.CountAsync(ct);
                    var articleCount  = await db.Articles.CountAsync(ct);
                    var couponCount   = await db.Coupons.CountAsync(ct);
                    catalog = new { vatCount, unitCount, categoryCount, businessCount, articleCount, couponCount };
                }
                catch
                {
                    // A database that can't be read must not fail the whole status call; report it as
                    // an integrity fault instead.
                    integrity = FiscalIntegrityResult.Fault(FiscalIntegrityRules.DbUnreadable, "Baza fiskale nuk mund të lexohet. Shitja është e bllokuar.");
                    outboxCount = 0;
                    catalog = null;
                    openOutage = null;
                }
            }

            var pki = keys.ReadMetadata();

            var certificateLoaded = signer.IsReady;
            var certificateExists = keys.HasCertificate;
            // Needs both key halves and readable metadata; a loaded signer alone does not count.
            var certificationReady = keys.HasPrivateKey && keys.HasCertificate && pki is not null;

            var certificate = new
            {
                present = certificateLoaded,
                exists = certificateExists,
                ready = certificationReady,
                notAfter = onboarding.GetStatus().CertificateNotAfterUtc,
                daysLeft = onboarding.GetStatus().CertificateDaysLeft,
            };

            var atkStatus = new
            {
                environment = atk.Environment.ToString(),
                baseUrl = atk.BaseUrl,
                reachable = ping.Ok && !runtime.ForceOffline,
                statusCode = ping.StatusCode,
                error = runtime.ForceOffline ? "ATK forced offline (development)." : ping.Error,
            };

            // An open outage keeps the agent offline even after a good ping, for example when the
            // outage log could not be updated.
            var atkOffline = runtime.ForceOffline || !ping.Ok || openOutage is not null;

            var network = new { available = networkAvailable };

            // Without a readable database a placeholder status is used so the VAT query never runs
            // against it.
            var vatStatus = databaseReadable && integrity.Code != FiscalIntegrityRules.DbUnreadable
                ? await vatRegistration.StatusAsync(ct)
                : new VatStatusDto(0, false, null);

            return Results.Ok(new
            {
                service = "telvobex",
                version = AppInfo.Version,
                app = profile.Name,
                certificate,
                atk = atkStatus,
                atkOffline,
                network,
                vat = vatStatus,
                outboxCount,
                openOutage,
                printer = printer.GetStatus(),
                integrity = new { ok = integrity.Ok, code = integrity.Code, message = integrity.Message, chain = IntegrityEndpoints.ChainView(integrityState), coupons = IntegrityEndpoints.CouponsView(integrityState) },
                catalog,
                license = license.Evaluate(),
                upstream = false,
                cloud = new
                {
                    configured = cloudOptions.Value.IsConfigured,
                    baseUrl = cloudOptions.Value.BaseUrl,
                    reachable = cloudState.Reachable,
                    error = cloudState.Error,
                    lastOkAt = cloudState.LastOkAt,
                    deviceId = pki?.CloudDeviceId,
                    businessId = pki?.CloudBusinessId,
                    catalogRole = pki?.CloudCatalogRole,
                    dataConsent = pki?.CloudDataConsent == true,
                },
                clock = HealthEndpoints.ClockPayload(clock),
            });
        }).WithName("Status");
        return group;
    }
}
