namespace TelvoBex.Features.Tables;

/// <summary>The table already has an open order; <see cref="OrderId"/> lets the client jump to it.</summary>
public sealed class OrderOpenException(Guid orderId, string tableName)
    : InvalidOperationException($"Tavolina {tableName} ka tashmë një porosi të hapur.")
{
    public Guid OrderId { get; } = orderId;
}
