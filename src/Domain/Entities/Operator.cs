using TelvoBex.Domain.Enums;

namespace TelvoBex.Domain.Entities;

/// <summary>Operator (cashier, manager, administrator) who logs in with a code and PIN.</summary>
public class Operator
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Business Business { get; set; } = null!;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string PinHash { get; set; } = string.Empty;
    /// <summary>Role name, see <see cref="OperatorRoles"/>.</summary>
    public string Role { get; set; } = OperatorRoles.Cashier;
    public bool IsActive { get; set; } = true;
    public bool MustChangePin { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
