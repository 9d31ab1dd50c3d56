namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// A sales invoice — numbered per year from its own series, with snapshots of the buyer and the
/// seller, its totals, its payment state and its cancellation.
/// </summary>
public sealed class SalesInvoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public string Number { get; set; } = "";
    /// <summary>
    /// The year that Seq counts within; it pairs with the SalesInvoiceCounter row of the same year.
    /// </summary>
    public int Year { get; set; }
    /// <summary>The counter key — 1…N inside <see cref="Year"/>; <see cref="Number"/> is what prints.</summary>
    public int Seq { get; set; }
    /// <summary>
    /// Dates are kept as strings, not as date types.
    /// </summary>
    public string Date { get; set; } = "";
    public string? DueDate { get; set; }
    public Guid PartnerId { get; set; }
    public string BuyerName { get; set; } = "";
    public string? BuyerNui { get; set; }
    public string? BuyerFiscalNumber { get; set; }
    public string? BuyerPersonalNumber { get; set; }
    public string? BuyerVatNumber { get; set; }
    public string? BuyerCountry { get; set; }
    public string? BuyerForeignTaxId { get; set; }
    /// <summary>
    /// Required and starts empty, unlike the optional buyer fields around it.
    /// </summary>
    public string BuyerKind { get; set; } = "";
    public string? BuyerAddress { get; set; }
    public string? BuyerCity { get; set; }
    public string SellerName { get; set; } = "";
    public string SellerNui { get; set; } = "";
    public string? SellerVatNumber { get; set; }
    public string? SellerAddress { get; set; }
    public string? SellerCity { get; set; }
    public string? SellerPhone { get; set; }
    /// <summary>
    /// A snapshot taken at issue, so a later change to the business's VAT status does not alter
    /// this invoice.
    /// </summary>
    public bool SellerWasVatPayer { get; set; }
    /// <summary>"Domestic" | "ServiceAbroad" | "Export" — see <see cref="SalesInvoiceKinds"/>.</summary>
    public string Kind { get; set; } = SalesInvoiceKinds.Domestic;
    /// <summary>
    /// Every new row starts as "Issued".
    /// </summary>
    public string Status { get; set; } = "Issued";
    public Guid? CoveredByCouponId { get; set; }
    /// <summary>
    /// Set together with CoveredByCouponId when the invoice comes from a fiscal receipt.
    /// </summary>
    public ulong? CoveredByCouponNumber { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Amounts are whole minor units (for example 1250 means 12.50), so totals add up with no
    /// rounding.
    /// </summary>
    public long NetMinor { get; set; }
    public long VatMinor { get; set; }
    public long GrossMinor { get; set; }
    /// <summary>The document's language at issue.</summary>
    public string Language { get; set; } = "sq";
    /// <summary>
    /// Every new invoice starts as "Unpaid", with PaidOn and PaymentMethod left null.
    /// </summary>
    public string PaymentStatus { get; set; } = "Unpaid";
    public string? PaidOn { get; set; }
    /// <summary>"Bank" | "Cash" | "Card" | "Coupon" — see <see cref="SalesInvoicePaymentMethods"/>.</summary>
    public string? PaymentMethod { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? OperatorId { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public List<SalesInvoiceLine> Lines { get; set; } = [];
    public string? BankAccountsJson { get; set; }
    /// <summary>The chosen document design; null → the default.</summary>
    public Guid? TemplateId { get; set; }
}

/// <summary>
/// One invoice line.
/// </summary>
public sealed class SalesInvoiceLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InvoiceId { get; set; }
    public int LineNo { get; set; }
    public string Description { get; set; } = "";
    public Guid? ArticleId { get; set; }
    public string UnitCode { get; set; } = "EA";
    /// <summary>
    /// Quantity in thousandths: 1500 means 1.5 units.
    /// </summary>
    public long QuantityMilli { get; set; }
    public long UnitPriceMinor { get; set; }
    /// <summary>
    /// VAT rate is a decimal percentage, while money on the line stays in whole minor units.
    /// </summary>
    public decimal VatPercent { get; set; }
    public string VatLetter { get; set; } = "";
    public long GrossMinor { get; set; }
    public long DiscountMinor { get; set; }
    public Guid? StockMovementId { get; set; }
}

/// <summary>
/// The invoice counter — one small row per year.
/// </summary>
public sealed class SalesInvoiceCounter
{
    /// <summary>The key — one counter per calendar year.</summary>
    public int Year { get; set; }
    /// <summary>The last number of this year — the next is Last + 1.</summary>
    public int Last { get; set; }
}
