namespace TelvoBex.Domain.Entities;

/// <summary>Chained audit log.</summary>
public class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public Guid? OperatorId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? Details { get; set; }

    /// <summary>Sequence number in the hash chain.</summary>
    public long Seq { get; set; }
    /// <summary>Hash of the previous row.</summary>
    public string? PreviousHash { get; set; }
    /// <summary>Hash of this row.</summary>
    public string? CurrentHash { get; set; }
    /// <summary>Integrity status of the row.</summary>
    public string? Integrity { get; set; }
}
