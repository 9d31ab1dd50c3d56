namespace TelvoBex.Application.Licensing;

/// <summary>
/// The agent's copy of the live licence (ADR-032). It sits beside the fiscal core and
/// decides whether the core runs at all; nothing in the core reads it.
/// </summary>
public interface ILicenseService
{
    /// <summary>The current state, from the last heartbeat and the clock. Never throws, never waits.</summary>
    LicenseStatus Evaluate();

    /// <summary>استعلام — pull the live Subscription over the product key. Slow, comes back at startup and daily, never on a receipt.</summary>
    Task<LicenseStatus> RefreshAsync(CancellationToken ct = default, bool now = false);

    /// <summary>استبدل — a fresh reference (invoice, receipt): the core asks nothing before it issues, and that is the whole reason for it.</summary>
    void MarkActivated();

    /// <summary>Issuing is gated here — demo is read-only; production reaches the normal gate once claimed and never seed-flips back.</summary>
    void RequireAllowed();
}
