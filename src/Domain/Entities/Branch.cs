namespace TelvoBex.Domain.Entities;

/// <summary>Business unit (ATK branch) of the business.</summary>
public class Branch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Business Business { get; set; } = null!;
    /// <summary>Branch id assigned by ATK; unique within a business.</summary>
    public ulong AtkBranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;

    public List<PosDevice> PosDevices { get; set; } = [];
}
