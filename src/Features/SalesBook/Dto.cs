/*
 * Request bodies for the sales book: an entry with string-keyed long amounts, and a generation
 * request with period and optional grouping.
 */
namespace TelvoBex.Features.SalesBook;

public sealed record UpsertSalesBookEntryRequest(
    string Date,
    string Number,
    string BuyerName,
    string BuyerCode,
    string? BuyerVatNumber,
    IReadOnlyDictionary<string, long> Amounts,
    string? Note);

public sealed record GenerateSalesBookRequest(string Period, string? Grouping = null);
