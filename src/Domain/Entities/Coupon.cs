/*
 * Records one issued fiscal coupon with its links to business, branch, device and operator, its
 * totals in minor currency units, its transmission state and its signed output. A new coupon
 * starts as a Sale with status Pending and zero attempts. Its line, payment and tax group lists
 * start empty, so code can add to them without a null check.
 */
using TelvoBex.Domain.Enums;

namespace TelvoBex.Domain.Entities;

/// <summary>Fiscal coupon.</summary>
public class Coupon
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Business Business { get; set; } = null!;
    public Guid BranchId { get; set; }
    public Branch Branch { get; set; } = null!;
    public Guid PosDeviceId { get; set; }
    public PosDevice PosDevice { get; set; } = null!;
    public Guid OperatorId { get; set; }
    public Operator Operator { get; set; } = null!;

    public string Nuikf { get; set; } = string.Empty;
    public ulong CouponNumber { get; set; }
    public uint DailyNumber { get; set; }
    /// <summary>
    /// The issue time is held twice, as a Unix value and as a DateTimeOffset. Nothing here keeps
    /// the two in step, so whoever sets one must also set the other.
    /// </summary>
    public long IssuedAtUnix { get; set; }
    public DateTimeOffset IssuedAt { get; set; }

    public FiscalCouponType Type { get; set; } = FiscalCouponType.Sale;
    public long TotalMinor { get; set; }
    public long TotalTaxMinor { get; set; }
    public long TotalNoTaxMinor { get; set; }
    public long TotalDiscountMinor { get; set; }
    public string? TotalDiscountLabel { get; set; }

    /// <summary>Issued while offline.</summary>
    public bool IsOffline { get; set; }
    public bool IsCopy { get; set; }
    /// <summary>Exchange coupon; ReferenceCouponNumber points to an earlier coupon.</summary>
    public bool IsExchange { get; set; }
    /// <summary>
    /// Starts Pending; TransmittedAt, LastTransmitError and TransmitAttempts carry the outcome of
    /// each try and stay unset or zero until one happens.
    /// </summary>
    public TransmitStatus TransmitStatus { get; set; } = TransmitStatus.Pending;
    public DateTimeOffset? TransmittedAt { get; set; }
    public string? LastTransmitError { get; set; }
    public int TransmitAttempts { get; set; }

    public long? AtkTransactionId { get; set; }
    public string? AtkMessage { get; set; }
    /// <summary>
    /// Holds the earlier coupon's number for an exchange coupon, as the IsExchange note describes.
    /// </summary>
    public ulong? ReferenceCouponNumber { get; set; }
    public string? CancelReason { get; set; }

    public string? FreeText { get; set; }

    public string? TaxBlockCode { get; set; }
    public int? TaxBlockCouponNo { get; set; }
    /// <summary>Snapshot of the business's IsVatPayer when it was issued.</summary>
    public bool? IssuedAsVatPayer { get; set; }
    public string? IssuedVatNumber { get; set; }

    public string? QrPayload { get; set; }
    public string? PosCouponBase64 { get; set; }
    public string? SignatureBase64 { get; set; }

    /// <summary>Cloud push timestamp for the coupon.</summary>
    public DateTimeOffset? CloudSyncedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<CouponLine> Lines { get; set; } = [];
    public List<CouponPayment> Payments { get; set; } = [];
    public List<CouponTaxGroup> TaxGroups { get; set; } = [];
}
