namespace TelvoBex.Features.Stock;

/// <summary>Stok sayım satırı: ürün + sayılan miktar + opsiyonel birim maliyeti.</summary>
public sealed record StockCountLine(Guid StockItemId, decimal Quantity, long? UnitCostMinor = null);

/// <summary>Sayım föyü isteği: satırlar + neden.</summary>
public sealed record StockCountSheetRequest(IReadOnlyList<StockCountLine> Lines, string? Reason);

/// <summary>Sayım föyü sonucu: açış / düzeltme / değişmez sayıları.</summary>
public sealed record StockCountSheetResult(int Openings, int Adjustments, int Unchanged);

/// <summary>Toplu elden çıkma satırı: ürün + miktar + neden + opsiyonel parti.</summary>
public sealed record StockWasteLine(Guid StockItemId, decimal Quantity, string? Reason = null, Guid? LotId = null);

/// <summary>Toplu fire isteği: satırlar + ortak neden.</summary>
public sealed record StockWasteBatchRequest(IReadOnlyList<StockWasteLine> Lines, string? Reason);

/// <summary>Stok hareket dökümü satırı.</summary>
public sealed record StockLogRowDto(
    Guid Id, long Seq, string? Type, Guid StockItemId, string? ItemName, string? Sku, string? UnitCode,
    decimal Quantity, long UnitCostMinor, long ValueMinor, DateTimeOffset OccurredAt,
    string? OperatorName, string? Reason);
