namespace TelvoBex.Application.Coupons;

/// <summary>
/// Request za kreiranje fiskalnog kupona. Sadrži stavke, operatera, POS uređaj, plaćanja,
/// slobodan tekst, rabat (procenat ili apsolutni iznos), oznaku zamene, dozvolu prodaje bez
/// zalihe sa obrazloženjem i opcionog partnera za zaduženje.
/// </summary>
public sealed record SaleRequest(
    IReadOnlyList<SaleLineRequest> Lines,
    Guid? OperatorId = null,
    Guid? PosDeviceId = null,
    IReadOnlyList<SalePaymentRequest>? Payments = null,
    string? FreeText = null,
    decimal? TotalDiscountPercent = null,
    long? TotalDiscountAmountMinor = null,
    bool Exchange = false,
    long? TotalDiscountAmountMicro = null,
    bool AllowWithoutStock = false,
    string? AllowWithoutStockReason = null,
    // Partner na koga se evidentira zaduženje za iznos računa.
    Guid? DebtPartnerId = null);
