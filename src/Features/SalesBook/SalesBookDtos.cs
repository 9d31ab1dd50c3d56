namespace TelvoBex.Features.SalesBook;

/// <summary>Книга продаж за период.</summary>
public sealed record SalesBookDto(
    string Kind,
    string Period,
    string From,
    string To,
    IReadOnlyList<SalesBookColumn> Columns,
    IReadOnlyList<string> Codes,
    IReadOnlyList<SalesBookRowDto> Rows,
    IReadOnlyDictionary<string, long> Totals,
    IReadOnlyList<SalesBookIssueDto> Issues,
    SalesBookRunDto? LastRun,
    bool ChangedSinceLastRun,
    string Grouping = "day");

/// <summary>Сохранённый снимок книги.</summary>
public sealed record SalesBookRunDto(
    Guid Id,
    string Kind,
    string Period,
    string From,
    string To,
    int RowCount,
    IReadOnlyDictionary<string, long> Totals,
    DateTimeOffset GeneratedAt,
    string OperatorName,
    string Grouping = "day");

/// <summary>Запись книги продаж с данными покупателя и суммами.</summary>
public sealed record SalesBookEntryDto(
    Guid Id,
    string Kind,
    string Date,
    string Number,
    string BuyerName,
    string BuyerCode,
    string BuyerVatNumber,
    IReadOnlyDictionary<string, long> Amounts,
    string Note);
