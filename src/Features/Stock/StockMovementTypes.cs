namespace TelvoBex.Features.Stock;

/// <summary>Types of stock movements.</summary>
public static class StockMovementTypes
{
    /// <summary>Opening balance (base stock).</summary>
    public const string Opening = "Opening";
    /// <summary>Goods received from a supplier (positive).</summary>
    public const string Purchase = "Purchase";
    /// <summary>Goods sold (negative).</summary>
    public const string Sale = "Sale";
    /// <summary>Goods returned by a customer (positive).</summary>
    public const string Return = "Return";
    /// <summary>Reversal of a sale (positive).</summary>
    public const string Cancel = "Cancel";
    /// <summary>Goods written off, e.g. expired or damaged (negative).</summary>
    public const string Waste = "Waste";
    /// <summary>Manual ±qty correction.</summary>
    public const string Adjustment = "Adjustment";
    /// <summary>Reversal applied when a posted purchase record is cancelled.</summary>
    public const string PurchaseCancel = "PurchaseCancel";
    /// <summary>Invoice line movements.</summary>
    public const string Invoice = "Invoice";
    /// <summary>Cancellation of an invoice.</summary>
    public const string InvoiceCancel = "InvoiceCancel";
}
