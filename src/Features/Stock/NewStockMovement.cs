namespace TelvoBex.Features.Stock;

/// <summary>
/// What callers hand to the ledger. Deliberately not the entity: the entity carries the chain
/// fields (Seq/PrevHash/Hash) which only the ledger is allowed to set, and <c>CreatedAt</c>,
/// which is the writer's clock rather than the caller's.
///
/// OccurredAt is the *business* moment. It is hashed; nothing wall‑clock is.
/// </summary>
public sealed record NewStockMovement(
    Guid          BusinessId,
    Guid          StockItemId,
    string        Type,
    long          QuantityMilli,
    DateTimeOffset OccurredAt,
    Guid?         OperatorId            = null,
    // Set on purchases: the weighted average re-weights against this. When null, the current
    // average is used as the unit cost recorded on the movement.
    long?         PurchaseUnitCostMinor = null,
    string?       CostBasis             = null,
    Guid?         CouponId              = null,
    Guid?         CouponLineId          = null,
    Guid?         PurchaseInvoiceLineId = null,
    Guid?         ReversesMovementId    = null,
    string?       Reason                = null,
    string?       LotNo                 = null,
    string?       ExpiryDate            = null,
    Guid?         LotId                 = null);
