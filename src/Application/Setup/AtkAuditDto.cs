namespace TelvoBex.Application.Setup
{
    /// <summary>Whether ATK Audit authentication is configured.</summary>
    public sealed record AtkAuditStatusDto(bool Configured);

    /// <summary>Outcome of an ATK Audit credential check.</summary>
    public sealed record AtkAuditVerifyResult(bool Ok, string Error, bool Locked = false);
}
