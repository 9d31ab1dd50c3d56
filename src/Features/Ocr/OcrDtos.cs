namespace TelvoBex.Features.Ocr;

/// <summary>The model's structured read of an invoice image.</summary>
public sealed record CloudInvoiceReading(
    bool IsInvoice,
    string DocumentType,
    CloudInvoiceParty? Supplier,
    CloudInvoiceParty? Buyer,
    string? InvoiceNumber,
    string? IssueDate,
    string? DueDate,
    string? Currency,
    bool? PricesIncludeVat,
    IReadOnlyList<CloudInvoiceLine>? Lines,
    IReadOnlyList<CloudVatRow>? VatBreakdown,
    decimal? TotalExclVat,
    decimal? TotalVat,
    decimal? TotalInclVat,
    IReadOnlyList<string>? Warnings);

/// <summary>The cost of one OCR call.</summary>
public sealed record OcrCostDto(long InputTokens, long OutputTokens, decimal CostUsd, string Model);

/// <summary>The full result of one OCR call, with the current usage against the limits.</summary>
public sealed record CloudOcrResult(
    CloudInvoiceReading Reading,
    OcrCostDto Cost,
    int UsedThisMonth,
    int MonthlyLimit,
    int UsedToday = 0,
    int DailyLimit = 0);

/// <summary>Settings-page readout of the OCR usage.</summary>
/// <remarks>
/// "Configured" and "ModuleEnabled" stay separate so the page can tell "no key yet" apart
/// from "key present but the module is off".
/// </remarks>
public sealed record CloudOcrUsage(
    bool Configured,
    bool ModuleEnabled,
    int UsedThisMonth,
    int MonthlyLimit,
    decimal CostThisMonthUsd,
    int UsedToday = 0,
    int DailyLimit = 0);
