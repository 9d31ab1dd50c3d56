using System.Text.Json;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Delivers the recovery key by email through the cloud, queueing the send locally when the
/// cloud cannot be reached so that a later flush delivers it.
///
/// The pending file holds only the device id and the retry schedule; the key itself is read
/// from the recovery key store at send time.
/// </summary>
public sealed class RecoveryKeyEmailOutbox(LocalDataDirectory paths, ICloudClient cloud, IRecoveryKeyStore recoveryKeys, ITelradorClock clock, ILogger<RecoveryKeyEmailOutbox> logger) : IRecoveryKeyEmailOutbox
{
    // Serialises the file's read-modify-write: a send after setup and the background flush
    // can overlap.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// With the backoff below, 60 attempts span roughly 2.5 days before the send is dropped.
    /// </summary>
    private const int MaxAttempts = 60;

    private string FilePath => Path.Combine(paths.DataDirectory, "recovery-key-email.pending.json");

    /// <summary>Whether a send is queued and not yet delivered.</summary>
    public bool HasPending => File.Exists(FilePath);

    public async Task<string> SendOrQueueAsync(Guid deviceId, CancellationToken ct = default)
    {
        // Held across the cloud call, so a flush waits until this send has finished and the file
        // is settled.
        await Gate.WaitAsync(ct);
        try
        {
            var outcome = await TrySendAsync(deviceId, ct);
            // Both outcomes are queued; sent, no_email and failed end here with no file left
            // behind.
            if (outcome == Outcome.Retry || outcome == Outcome.NotConfigured)
            {
                // No answer, or the cloud's email is not set up yet: queue it for the
                // background flush.
                Save(new Pending { DeviceId = deviceId, Attempts = 0, NextAttemptAt = clock.UtcNow.AddSeconds(30) });

                if (outcome == Outcome.NotConfigured)
                {
                    logger.LogWarning("Recovery key email waits: the cloud's email is not set up; will retry for device {Device}.", deviceId);
                }
                else
                {
                    logger.LogWarning("Recovery key email queued for device {Device}; will retry when the network is back.", deviceId);
                }

                return outcome.Status;
            }

            // A success also removes any file an earlier attempt left, so the flush cannot send it
            // twice.
            Clear();
            return outcome.Status;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The background pass: delivers the queued send if it is due.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // Checked before taking the gate so an idle flush costs one file probe.
        if (!HasPending)
        {
            return;
        }

        await Gate.WaitAsync(ct);
        try
        {
            var pending = Load();
            if (pending is null)
            {
                // Deleting rather than keeping it stops every later flush from failing the same
                // way.
                Clear(); // a file that will not read is unrecoverable
                return;
            }

            // Not due yet; the attempt count is left unchanged.
            if (pending.NextAttemptAt > clock.UtcNow)
            {
                return;
            }

            var outcome = await TrySendAsync(pending.DeviceId, ct);
            if (outcome != Outcome.Retry && outcome != Outcome.NotConfigured)
            {
                Clear();
                logger.LogInformation("Queued recovery key email finished: {Status}.", outcome.Status);
                return;
            }

            // Counted only for retryable outcomes, after the failed send.
            pending.Attempts++;
            if (pending.Attempts >= MaxAttempts)
            {
                logger.LogError("Recovery key email gave up after {Attempts} attempts.", pending.Attempts);
                Clear();
                return;
            }

            // 30·2^n seconds with n capped at 7 and the whole capped at an hour: attempt 1 waits
            // 60 s, 3 waits 240 s, 7 onward wait 3600 s.
            var wait = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(pending.Attempts, 7))));
            pending.NextAttemptAt = clock.UtcNow.Add(wait);
            Save(pending);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// One cloud round-trip. Unreachability becomes <see cref="Outcome.Retry"/> rather than
    /// an exception, so a setup on a site with no network still succeeds and this retries later.
    /// </summary>
    private async Task<Outcome> TrySendAsync(Guid deviceId, CancellationToken ct)
    {
        string recoveryKey;
        try
        {
            // The key is read fresh each time because the pending file never stores it.
            recoveryKey = recoveryKeys.ReadPlaintext();
        }
        catch (Exception exception)
        {
            // No email possible, and retrying will not change that.
            logger.LogWarning(exception, "Recovery key could not be read; not emailing it.");
            return Outcome.Failed;
        }

        if (string.IsNullOrWhiteSpace(recoveryKey))
        {
            return Outcome.Failed;
        }

        try
        {
            // Any status string not listed, including an empty one, is treated as retryable.
            return await cloud.EmailRecoveryKeyAsync(deviceId, recoveryKey, ct) switch
            {
                "sent" => Outcome.Sent,
                "no_email" => Outcome.NoEmail,
                "not_configured" => Outcome.NotConfigured,
                _ => Outcome.Retry,
            };
        }
        catch (CloudApiException exception) when (exception.StatusCode is 400 or 401 or 403 or 404 or 409)
        {
            // A refusal that a second copy of the same request will not fix.
            logger.LogWarning("Cloud refused the recovery key email ({Status}); not retrying.", exception.StatusCode);
            return Outcome.Failed;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // No network or a server-side hiccup: retryable.
            logger.LogInformation(exception, "Recovery key email not delivered yet (network or cloud); will retry.");
            return Outcome.Retry;
        }
    }

    private Pending? Load()
    {
        try
        {
            // Any read or parse error, including a missing file, yields null.
            return JsonSerializer.Deserialize<Pending>(File.ReadAllText(FilePath), Json);
        }
        catch
        {
            return null;
        }
    }

    private void Save(Pending pending)
    {
        Directory.CreateDirectory(paths.DataDirectory);

        // Write-then-rename so a crash mid-write cannot leave a file that half-parses.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(pending, Json));
        // The rename replaces the old file in one step, so a reader sees either the old or new
        // content.
        File.Move(tempPath, FilePath, overwrite: true);
    }

    private void Clear()
    {
        try
        {
            // A missing file does not throw here, so Clear is safe to call when nothing is queued.
            File.Delete(FilePath);
        }
        catch (IOException)
        {
            // The flush retries and a leftover file only retries again.
        }
    }

    private sealed class Pending
    {
        public Guid DeviceId { get; set; }
        public int Attempts { get; set; }
        public DateTimeOffset NextAttemptAt { get; set; }
    }

    /// <summary>
    /// Status is the string returned to callers; Retry reports "queued" since the send is saved for
    /// later.
    /// </summary>
    private sealed record Outcome(string Status)
    {
        public static readonly Outcome Sent = new("sent");
        public static readonly Outcome NoEmail = new("no_email");
        public static readonly Outcome Failed = new("failed");
        public static readonly Outcome Retry = new("queued");
        public static readonly Outcome NotConfigured = new("not_configured");
    }
}
