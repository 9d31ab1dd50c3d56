/*
 * Entity types for stock tracking, mapped by StockConfiguration: a stocked item, a ledger of
 * signed movements against an item, a balance row per item, a marker per posted coupon, and a
 * settings row for when tracking started and when the opening was closed. Quantities are whole
 * thousandths, so 2.5 units is stored as 2500. Each movement carries a Seq, which is uniquely
 * indexed, and PrevHash and Hash strings capped at 64 characters.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace TelvoBex.Features.Stock;

public sealed class StockItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Guid? ArticleId { get; set; }
    public string Name { get; set; } = "";
    public string UnitCode { get; set; } = "EA";
    public bool TracksStock { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Mimimi i magazinës, në mijëshe. Null = paracaktuari i aplikacionit.</summary>
    public long? MinQuantityMilli { get; set; }
}

public sealed class StockMovement
{
    public long Seq { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Guid StockItemId { get; set; }

    /// <summary>Acquisition, Sale, Waste, CountAdjustment, Reversal.</summary>
    public string Type { get; set; } = "";

    /// <summary>Sasia me shenjë, në mijëshe.</summary>
    public long QuantityMilli { get; set; }

    public long UnitCostMinor { get; set; }

    /// <summary>Account | Synthetic</summary>
    public string? CostBasis { get; set; }

    public DateTimeOffset OccurredAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? OperatorId { get; set; }
    public Guid? CouponId { get; set; }
    public Guid? CouponLineId { get; set; }
    public Guid? PurchaseInvoiceLineId { get; set; }
    public Guid? ReversesMovementId { get; set; }
    public string? Reason { get; set; }
    public string PrevHash { get; set; } = "";
    public string Hash { get; set; } = "";
}

public sealed class StockBalance
{
    /// <summary>
    /// EF never generates this key, so the caller must set it to the item's Id before insert; left
    /// unset, Guid.Empty is saved.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public Guid StockItemId { get; set; }

    public Guid BusinessId { get; set; }
    public long QuantityMilli { get; set; }
    public long AvgCostMinor { get; set; }
    public long LastSeq { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class StockCouponPost
{
    /// <summary>
    /// Set by the caller, and it is the primary key, so a second post for the same coupon fails on
    /// insert.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public Guid CouponId { get; set; }

    public DateTimeOffset PostedAt { get; set; }
}

public sealed class StockState
{
    /// <summary>
    /// Defaults to 1 and is never store-generated, so new rows use key 1 unless it is set.
    /// </summary>
    public int Id { get; set; } = 1;
    public DateTimeOffset StartedAt { get; set; }
    public long CouponsBefore { get; set; }

    /// <summary>U mbyll hapja e stokut — inventari i parë dhe kostot fillestare të njehsuara; çelja nuk përsëritet dot.</summary>
    public DateTimeOffset? OpeningClosedAt { get; set; }
}
