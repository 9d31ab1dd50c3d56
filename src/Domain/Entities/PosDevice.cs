namespace TelvoBex.Domain.Entities;

/// <summary>Cash register (ATK POS) of a branch.</summary>
public class PosDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    /// <summary>POS id assigned by ATK; unique within a branch.</summary>
    public ulong AtkPosId { get; set; }
    /// <summary>ATK application id; required before a coupon can be signed.</summary>
    public ulong? ApplicationId { get; set; }
    public string Label { get; set; } = "POS-1";
    public string? TelradorIdentifier { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? CertificatePath { get; set; }
    public bool IsActive { get; set; } = true;
}
