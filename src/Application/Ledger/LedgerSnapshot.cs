/*
 * Copies a fiscal coupon entity, with its lines, payments and tax groups, into plain snapshot
 * objects that carry a caller-supplied audit payload string, and rebuilds a new coupon entity from
 * such a snapshot. LedgerCoupon.From produces the snapshot. LedgerTransmit.From separately
 * captures the transmission columns, which the snapshot does not hold. LedgerCoupon.ToEntity
 * combines the snapshot with a transmitted flag, an optional LedgerTransmit and an
 * article-existence callback to produce the entity's transmission state and article links.
 * LedgerReconcileResult only carries counts, a lock flag and a coupon-number range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Application.Ledger;

/// <summary>
/// A self-contained snapshot of a fiscal operation (coupon with its lines, payments and tax groups)
/// decoupled from the EF entities, so the hash chain recomputes identically regardless of entity
/// state or DB round-trip formatting.
/// </summary>
public sealed class LedgerCoupon
{
    public Guid Id { get; set; }
    public Guid BusinessId { get; set; }
    public Guid BranchId { get; set; }
    public Guid PosDeviceId { get; set; }
    public Guid OperatorId { get; set; }
    public ulong CouponNumber { get; set; }
    public uint DailyNumber { get; set; }
    public string Nuikf { get; set; } = "";
    public Domain.Enums.FiscalCouponType Type { get; set; }
    /// <summary>
    /// IssuedAtUnix and IssuedAt are copied independently in both directions; nothing here derives
    /// one from the other or checks that they agree.
    /// </summary>
    public long IssuedAtUnix { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>
    /// The integer totals are carried verbatim as long values, and neither From nor ToEntity rounds
    /// or recomputes them from lines or tax groups.
    /// </summary>
    public long TotalMinor { get; set; }
    public long TotalTaxMinor { get; set; }
    public long TotalNoTaxMinor { get; set; }
    public long TotalDiscountMinor { get; set; }
    public string? TotalDiscountLabel { get; set; }
    public bool IsExchange { get; set; }
    public ulong? ReferenceCouponNumber { get; set; }
    public string? CancelReason { get; set; }
    public string? FreeText { get; set; }
    public string? TaxBlockCode { get; set; }
    public int? TaxBlockCouponNo { get; set; }
    public bool? IssuedAsVatPayer { get; set; }
    public string? IssuedVatNumber { get; set; }
    public string? QrPayload { get; set; }
    public string? PosCouponBase64 { get; set; }
    public string? SignatureBase64 { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// These lists start empty rather than null, so a snapshot built without From still rebuilds
    /// with zero lines, payments or tax groups instead of throwing in ToEntity's loops.
    /// </summary>
    public List<LedgerLine> Lines { get; set; } = new();
    public List<LedgerPayment> Payments { get; set; } = new();
    public List<LedgerTaxGroup> TaxGroups { get; set; } = new();

    /// <summary>Exact payload committed into the hash chain.</summary>
    public string AuditPayload { get; set; } = "";

    /// <summary>
    /// Lines are sorted by LineNo, so entity lines numbered 3, 1, 2 become 1, 2, 3. OrderBy is
    /// stable, so duplicate numbers keep their source order. Payments and tax groups keep the
    /// entity's collection order. IsOffline, TransmitStatus, TransmittedAt, AtkTransactionId,
    /// AtkMessage, TransmitAttempts and CloudSyncedAt are not copied. The payload string is stored
    /// as given.
    /// </summary>
    public static LedgerCoupon From(Coupon c, string auditPayload) => new()
    {
        Id = c.Id,
        BusinessId = c.BusinessId,
        BranchId = c.BranchId,
        PosDeviceId = c.PosDeviceId,
        OperatorId = c.OperatorId,
        CouponNumber = c.CouponNumber,
        DailyNumber = c.DailyNumber,
        Nuikf = c.Nuikf,
        Type = c.Type,
        IssuedAtUnix = c.IssuedAtUnix,
        IssuedAt = c.IssuedAt,
        TotalMinor = c.TotalMinor,
        TotalTaxMinor = c.TotalTaxMinor,
        TotalNoTaxMinor = c.TotalNoTaxMinor,
        TotalDiscountMinor = c.TotalDiscountMinor,
        TotalDiscountLabel = c.TotalDiscountLabel,
        IsExchange = c.IsExchange,
        ReferenceCouponNumber = c.ReferenceCouponNumber,
        CancelReason = c.CancelReason,
        FreeText = c.FreeText,
        TaxBlockCode = c.TaxBlockCode,
        TaxBlockCouponNo = c.TaxBlockCouponNo,
        IssuedAsVatPayer = c.IssuedAsVatPayer,
        IssuedVatNumber = c.IssuedVatNumber,
        QrPayload = c.QrPayload,
        PosCouponBase64 = c.PosCouponBase64,
        SignatureBase64 = c.SignatureBase64,
        CreatedAt = c.CreatedAt,
        Lines = c.Lines.OrderBy(l => l.LineNo).Select(l => new LedgerLine
        {
            Id = l.Id,
            LineNo = l.LineNo,
            Name = l.Name,
            UnitCode = l.UnitCode,
            Quantity = l.Quantity,
            UnitPriceMinor = l.UnitPriceMinor,
            LineTotalMinor = l.LineTotalMinor,
            LineTotalMicro = l.LineTotalMicro,
            VatLetter = l.VatLetter,
            CategoryCode = l.CategoryCode,
            DiscountLabel = l.DiscountLabel,
            DiscountMinor = l.DiscountMinor,
            DiscountMicro = l.DiscountMicro,
            ArticleId = l.ArticleId
        }).ToList(),
        Payments = c.Payments.Select(p => new LedgerPayment { Id = p.Id, Method = p.Method, AmountMinor = p.AmountMinor }).ToList(),
        TaxGroups = c.TaxGroups.Select(g => new LedgerTaxGroup { Id = g.Id, VatLetter = g.VatLetter, TotalForTaxMinor = g.TotalForTaxMinor, TotalTaxMinor = g.TotalTaxMinor }).ToList(),
        AuditPayload = auditPayload
    };

    /// <summary>
    /// Projects back to the live entity. The transmission outcome (<c>TransmittedAt</c>,
    /// <c>AtkTransactionId</c>, <c>AtkMessage</c>) is taken from <paramref name="transmit"/> only when
    /// <paramref name="transmitted"/> is true; otherwise the row comes out offline, pending, with no
    /// transmission data and zero attempts, so it is picked up for transmission.
    /// <c>CloudSyncedAt</c> is always cleared.
    /// </summary>
    public Coupon ToEntity(bool transmitted, LedgerTransmit? transmit, System.Func<Guid?, bool> articleExists)
    {
        // A brand-new entity is built rather than one being updated. Traced: transmitted true with
        // transmit null gives Sent, one attempt and null outcome columns. Transmitted false gives
        // Pending and zero attempts, and ignores any transmit passed in.
        var coupon = new Coupon
        {
            Id = Id,
            BusinessId = BusinessId,
            BranchId = BranchId,
            PosDeviceId = PosDeviceId,
            OperatorId = OperatorId,
            CouponNumber = CouponNumber,
            DailyNumber = DailyNumber,
            Nuikf = Nuikf,
            Type = Type,
            IssuedAtUnix = IssuedAtUnix,
            IssuedAt = IssuedAt,
            TotalMinor = TotalMinor,
            TotalTaxMinor = TotalTaxMinor,
            TotalNoTaxMinor = TotalNoTaxMinor,
            TotalDiscountMinor = TotalDiscountMinor,
            TotalDiscountLabel = TotalDiscountLabel,
            IsExchange = IsExchange,
            ReferenceCouponNumber = ReferenceCouponNumber,
            CancelReason = CancelReason,
            FreeText = FreeText,
            TaxBlockCode = TaxBlockCode,
            TaxBlockCouponNo = TaxBlockCouponNo,
            IssuedAsVatPayer = IssuedAsVatPayer,
            IssuedVatNumber = IssuedVatNumber,
            QrPayload = QrPayload,
            PosCouponBase64 = PosCouponBase64,
            SignatureBase64 = SignatureBase64,
            CreatedAt = CreatedAt,
            // A row not known to be transmitted stays offline and pending so it gets sent.
            IsOffline = !transmitted,
            TransmitStatus = transmitted
                ? Domain.Enums.TransmitStatus.Sent
                : Domain.Enums.TransmitStatus.Pending,
            // Transmission-outcome columns are carried over only for an already-transmitted record.
            TransmittedAt = transmitted ? transmit?.TransmittedAt : null,
            AtkTransactionId = transmitted ? transmit?.AtkTransactionId : null,
            AtkMessage = transmitted ? transmit?.AtkMessage : null,
            TransmitAttempts = transmitted ? 1 : 0,
            CloudSyncedAt = null
        };

        // Lines are rebuilt in snapshot order. articleExists is called once per line, including
        // when ArticleId is null; a null link stays null whatever the callback returns.
        foreach (var l in Lines)
            coupon.Lines.Add(new CouponLine
            {
                Id = l.Id,
                LineNo = l.LineNo,
                Name = l.Name,
                UnitCode = l.UnitCode,
                Quantity = l.Quantity,
                UnitPriceMinor = l.UnitPriceMinor,
                LineTotalMinor = l.LineTotalMinor,
                LineTotalMicro = l.LineTotalMicro,
                VatLetter = l.VatLetter,
                CategoryCode = l.CategoryCode,
                DiscountLabel = l.DiscountLabel,
                DiscountMinor = l.DiscountMinor,
                DiscountMicro = l.DiscountMicro,
                // Keep the article link only if the article still exists.
                ArticleId = articleExists(l.ArticleId) ? l.ArticleId : null
            });
        // Payment and tax-group Ids are reused from the snapshot, so the rebuilt rows keep the
        // keys they had when the snapshot was taken.
        foreach (var p in Payments)
            coupon.Payments.Add(new CouponPayment { Id = p.Id, Method = p.Method, AmountMinor = p.AmountMinor });
        foreach (var g in TaxGroups)
            coupon.TaxGroups.Add(new CouponTaxGroup { Id = g.Id, VatLetter = g.VatLetter, TotalForTaxMinor = g.TotalForTaxMinor, TotalTaxMinor = g.TotalTaxMinor });

        // The returned coupon is not attached to or saved in any context here; persisting it is
        // left to the caller.
        return coupon;
    }
}

/// <summary>
/// Mirrors the coupon line fields one to one. The "EA" and "E" defaults apply only to a line
/// created directly, because From overwrites them with the entity's values.
/// </summary>
public sealed class LedgerLine
{
    public Guid Id { get; set; }
    public int LineNo { get; set; }
    public string Name { get; set; } = "";
    public string UnitCode { get; set; } = "EA";
    /// <summary>
    /// Quantity is a float here and is copied across without conversion in both directions.
    /// </summary>
    public float Quantity { get; set; }
    public long UnitPriceMinor { get; set; }
    public long LineTotalMinor { get; set; }
    /// <summary>
    /// LineTotalMicro and DiscountMicro travel alongside their Minor counterparts, and no
    /// conversion between the two scales happens in this code.
    /// </summary>
    public long LineTotalMicro { get; set; }
    public string VatLetter { get; set; } = "E";
    public string? CategoryCode { get; set; }
    public string? DiscountLabel { get; set; }
    public long DiscountMinor { get; set; }
    public long DiscountMicro { get; set; }
    public Guid? ArticleId { get; set; }
}

/// <summary>
/// Holds a payment's Id, method and amount; From and ToEntity copy all three fields directly.
/// </summary>
public sealed class LedgerPayment
{
    public Guid Id { get; set; }
    public Domain.Enums.PaymentMethod Method { get; set; }
    public long AmountMinor { get; set; }
}

/// <summary>
/// Holds a tax group's VAT letter, taxable total and tax total; From and ToEntity copy them
/// unchanged.
/// </summary>
public sealed class LedgerTaxGroup
{
    public Guid Id { get; set; }
    public string VatLetter { get; set; } = "";
    public long TotalForTaxMinor { get; set; }
    public long TotalTaxMinor { get; set; }
}

/// <summary>
/// The ATK transmission outcome (transmission time, ATK transaction id and message) of a coupon,
/// used by <see cref="LedgerCoupon.ToEntity"/> for a record that has already been transmitted.
/// </summary>
public sealed class LedgerTransmit
{
    /// <summary>
    /// CouponId and CouponNumber are recorded, but ToEntity reads only the three outcome fields, so
    /// pairing a LedgerTransmit with the right snapshot is up to the caller.
    /// </summary>
    public Guid CouponId { get; set; }
    public ulong CouponNumber { get; set; }
    public DateTimeOffset? TransmittedAt { get; set; }
    public long? AtkTransactionId { get; set; }
    public string? AtkMessage { get; set; }

    /// <summary>
    /// Takes the entity's transmission columns as they currently are; a coupon not yet sent simply
    /// yields null outcome fields.
    /// </summary>
    public static LedgerTransmit From(Coupon c) => new()
    {
        CouponId = c.Id,
        CouponNumber = c.CouponNumber,
        TransmittedAt = c.TransmittedAt,
        AtkTransactionId = c.AtkTransactionId,
        AtkMessage = c.AtkMessage
    };
}

/// <summary>Result of a ledger reconciliation.</summary>
public sealed record LedgerReconcileResult(
    int Replayed,
    int Backfilled,
    bool Locked,
    ulong ReplayedFrom,
    ulong ReplayedTo);
