namespace TelvoBex.Application.Cloud;

using Microsoft.EntityFrameworkCore;

using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

/// <summary>
/// Applies the system operators' PINs sent by the cloud. Hashing is done by <c>PinHasher</c>.
/// </summary>
public static class SystemPinSync
{
    // Audit action written for every PIN that is changed.
    public const string RestoredAction = "Operator.SystemPinFromCloud";

    /// <summary>Sets the PIN of the Administrator and Atk operators where the given PIN differs
    /// from the stored one, and returns how many were changed.</summary>
    public static async Task<int> ApplyAsync(TelradorDbContext db, string? supportPin, string? atkPin, CancellationToken ct = default)
    {
        var restored = 0;

        foreach (var (role, pin) in new[] { ("Administrator", supportPin), ("Atk", atkPin) })
        {
            // A null or blank PIN leaves that operator untouched.
            if (string.IsNullOrWhiteSpace(pin)) continue;

            var op = await db.Operators.FirstOrDefaultAsync(x => x.Role == role, ct);
            // If the role has no operator yet, the PIN is skipped and not created. If there are
            // several, only the first match is updated.
            if (op is null) continue; // the seeder comes first; we only correct what's already there.

            // The trimmed PIN is both compared and stored, so surrounding whitespace in the cloud
            // value never causes a rewrite or a mismatch.
            if (PinHasher.Verify(pin.Trim(), op.PinHash)) continue;

            op.PinHash = PinHasher.Hash(pin.Trim());
            // A PIN set by the cloud counts as current, so the forced change prompt is cleared.
            op.MustChangePin = false;
            db.AuditLogs.Add(new AuditLog
            {
                OperatorId = op.Id,
                Action = RestoredAction,
                EntityType = "Operator",
                EntityId = op.Id.ToString(),
                Details = op.Code,
                At = DateTimeOffset.UtcNow,
            });
            restored++;
        }

        // The audit rows and PIN changes are saved together in one call, and only when something
        // actually changed.
        if (restored > 0) await db.SaveChangesAsync(ct);
        return restored;
    }
}
