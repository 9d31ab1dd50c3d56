namespace TelvoBex.Features.Purchases;

/// <summary>სისტემაში შეტანილი შესყიდვის ანგარიშ-ფაქტურა (CONTRACTS §5.4, schema v11).</summary>
public sealed class PurchaseInvoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public string Number { get; set; } = "";
    /// <summary>
    /// Kept as text of at most 10 characters, so it is a date string rather than a date type.
    /// </summary>
    public string Date { get; set; } = ""; // yyyy-MM-dd
    /// <summary>Domestic / Import / ServiceAbroad / Farmer.</summary>
    public string Kind { get; set; } = PurchaseKinds.Domestic;
    /// <summary>Invoice / Receipt.</summary>
    public string Document { get; set; } = "Invoice";
    public Guid PartnerId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Stored as text of at most 16 characters; cancellation is recorded in the Cancelled fields
    /// below.
    /// </summary>
    public string Status { get; set; } = "Posted";
    /// <summary>დოკუმენტის თანხები, თეთრებში (CONTRACTS §5.4, C6).</summary>
    public long NetMinor { get; set; }
    public long VatMinor { get; set; }
    public long GrossMinor { get; set; }
    /// <summary>იყო თუ არა ბიზნესი დღგ-ის გადამხდელი დოკუმენტის შექმნისას.</summary>
    public bool BusinessWasVatPayer { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public Guid? OperatorId { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }
    public string? CancelReason { get; set; }

    // §5.4 C11 გაფართოება (schema v15).
    public List<PurchaseInvoiceLine> Lines { get; set; } = [];
}
