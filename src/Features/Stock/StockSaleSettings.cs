using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Creează tabela <c>StockSaleSettings</c> dacă lipsește; nu modifică datele existente.
/// </summary>
public static class StockSaleSettingsSchema
{
    /// <summary>
    /// Safe to run on every start: an existing table is left as is, so later column changes are not
    /// applied here. UpdatedAt is stored as text, matching how SQLite keeps DateTimeOffset.
    /// </summary>
    public static Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default) =>
        db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "StockSaleSettings" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_StockSaleSettings" PRIMARY KEY,
                "SellWithoutStock" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);
}

/// <summary>Setarea SellWithoutStock.</summary>
public sealed record StockSaleSettingsDto(
    // "warn" sau "block".
    string SellWithoutStock);

/// <summary>O vânzare fără stoc.</summary>
public sealed record SoldWithoutStockDto(DateTimeOffset At, string OperatorName, string CouponNumber, string Reason, IReadOnlyList<string> Lines);

/// <summary>Cererea de salvare a setării SellWithoutStock.</summary>
public sealed record SaveStockSaleSettingsRequest(string? SellWithoutStock);
