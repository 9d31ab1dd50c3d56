using TelvoBex.Application.Coupons;

namespace TelvoBex.Features.FastFood;

/// <summary>Um item do pedido: nome do artigo, quantidade, notas (ex: ["sem cebola", "mal passado"]) e
/// o código opcional da categoria do artigo no catálogo.</summary>
public sealed record OrderItemDto(string Name, decimal Quantity, IReadOnlyList<string> Notes, string? CategoryCode = null);

/// <summary>
/// Order as sent to screens; Unpaid and Sale are optional and default to unpaid=false and no sale.
/// </summary>
public sealed record FastFoodOrderDto(
    Guid Id,
    int Number,
    string Type,
    string Status,
    IReadOnlyList<OrderItemDto> Items,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? CollectedAt,
    bool Unpaid = false,   // pedido sem pagamento na hora
    SaleRequest? Sale = null); // a venda do pedido (cliente/artigos)
