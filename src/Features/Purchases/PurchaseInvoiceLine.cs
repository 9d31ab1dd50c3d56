namespace TelvoBex.Features.Purchases;

/// <summary>ფაქტურის/ქვითრის ხაზი (CONTRACTS §5.4, C6).</summary>
public sealed class PurchaseInvoiceLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InvoiceId { get; set; }
    public int LineNo { get; set; }
    public string Description { get; set; } = "";
    /// <summary>ბმა StockItem-ზე (§2.16); NULL დასაშვებია.</summary>
    public Guid? StockItemId { get; set; }
    /// <summary>
    /// Quantity in thousandths, for example 2.5 units is stored as 2500.
    /// </summary>
    public long QuantityMilli { get; set; }
    /// <summary>ერთეულის ფასი, თეთრებში.</summary>
    public long UnitPriceMinor { get; set; }
    /// <summary>"18" | "8" | "0" | "exempt".</summary>
    public string VatRate { get; set; } = PurchaseVatRates.Standard;
    /// <summary>Resale | Expense | Investment.</summary>
    public string Purpose { get; set; } = PurchasePurposes.Resale;
    /// <summary>
    /// Stored per line next to Purpose and VatRate, since deductibility can differ between lines of
    /// one document.
    /// </summary>
    public bool Deductible { get; set; }
    /// <summary>დამრგვალებული თანხები, თეთრებში.</summary>
    public long NetMinor { get; set; }
    public long VatMinor { get; set; }
    public long GrossMinor { get; set; }

    /// <summary>Net | Gross.</summary>
    public string CostBasis { get; set; } = "Net";
    /// <summary>საქონლის ერთეულის თვითღირებულება.</summary>
    public long UnitCostMinor { get; set; }

    /// <summary>სერია/ლოტი და ვადის გასვლის თარიღი; NULL დასაშვებია.</summary>
    public string? LotNo { get; set; }
    /// <summary>
    /// Kept as text of at most 10 characters.
    /// </summary>
    public string? ExpiryDate { get; set; }
}
