/*
 * Turns an article's promo settings into a yes/no check against a local clock, and into a negative
 * line discount. It also normalizes promo input and records before/after snapshots of an article
 * as one text string, which can later be read back into key/value maps. IsActive applies the
 * price, date, weekday and daily-window rules. Both discount methods call it, then compare the
 * full-price and promo-price line totals from FiscalMoney. Format escapes the separators that
 * Parse and Fields split on, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Application.Catalog;

public static class ArticlePromo
{
    /// <summary>
    /// Returns false unless the promo is enabled and its price is positive and below the unit
    /// price. Every configured limit must then pass. The date and time come from localNow.DateTime,
    /// the offset's own clock time, with no conversion.
    /// </summary>
    public static bool IsActive(Article article, DateTimeOffset localNow) {
        if (!article.PromoEnabled || article.PromoPriceMinor is not > 0
            || article.PromoPriceMinor.Value >= article.UnitPriceMinor) return false;
        var nowLocal = localNow.DateTime;
        var day = DateOnly.FromDateTime(nowLocal);
        // Start and end dates are inclusive. A blank or unparseable date counts as no limit.
        if (TryDate(article.PromoStartsOn) is { } start && day < start) return false;
        if (TryDate(article.PromoEndsOn) is { } end && day > end) return false;
        var weekdays = ParseWeekdays(article.PromoWeekdays);
        // An empty weekday set means every day is allowed.
        if (weekdays.Count > 0 && !weekdays.Contains(IsoWeekday(nowLocal.DayOfWeek))) return false;
        // The window applies only when both bounds parse and differ. If from > to it wraps past
        // midnight, e.g. 22:00–02:00 (1320, 120): 23:30 (1410) and 01:00 (60) are both inside.
        if (TryMinutes(article.PromoDailyFrom) is { } from && TryMinutes(article.PromoDailyTo) is { } to && from != to) {
            var current = nowLocal.Hour * 60 + nowLocal.Minute;
            var inside = from < to ? current >= from && current < to : current >= from || current < to;
            if (!inside) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the discount as a negative minor amount. It returns null when the promo is inactive
    /// or the difference is not strictly between zero and the normal total.
    /// </summary>
    public static (string Label, long Minor)? TryLineDiscount(Article article, float quantity, DateTimeOffset localNow) {
        if (!IsActive(article, localNow) || article.PromoPriceMinor is not { } promo) return null;
        var normal = Coupons.FiscalMoney.LineTotalMinor(article.UnitPriceMinor, quantity);
        var promoTotal = Coupons.FiscalMoney.LineTotalMinor(promo, quantity);
        var discount = normal - promoTotal;
        return discount > 0 && discount < normal ? ("Ulje", -discount) : null;
    }

    /// <summary>
    /// Same rule as TryLineDiscount, computed on micro-unit line totals.
    /// </summary>
    public static (string Label, long Micro)? TryLineDiscountMicro(Article article, float quantity, DateTimeOffset localNow) {
        if (!IsActive(article, localNow) || article.PromoPriceMinor is not { } promo) return null;
        var normalMicro = Coupons.FiscalMoney.LineTotalMicro(article.UnitPriceMinor, quantity);
        var promoMicro = Coupons.FiscalMoney.LineTotalMicro(promo, quantity);
        var discount = normalMicro - promoMicro;
        return discount > 0 && discount < normalMicro ? ("Ulje", -discount) : null;
    }

    public static DateOnly? TryDate(string? value)
        => DateOnly.TryParseExact(value?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Any seconds in the parsed time are dropped, so "09:05:59" gives 545.
    /// </summary>
    public static int? TryMinutes(string? value) {
        if (!TimeOnly.TryParse(value?.Trim(), CultureInfo.InvariantCulture, out var time)) return null;
        return time.Hour * 60 + time.Minute;
    }

    /// <summary>
    /// Entries that are not integers from 1 to 7 are silently dropped, and duplicates collapse.
    /// </summary>
    public static HashSet<int> ParseWeekdays(string? value)
        => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => (ok: int.TryParse(x, out var n) && n is >= 1 and <= 7, n))
            .Where(x => x.ok).Select(x => x.n).ToHashSet();

    /// <summary>
    /// Maps .NET's Sunday-first numbering to ISO: Sunday (0) becomes 7, Monday (1) becomes 1.
    /// </summary>
    public static int IsoWeekday(DayOfWeek day) => ((int)day + 6) % 7 + 1;
    /// <summary>
    /// Blank input becomes null. Anything else must parse as yyyy-MM-dd or it throws.
    /// </summary>
    public static string? NormalizeDate(string? value) => string.IsNullOrWhiteSpace(value) ? null
        : (TryDate(value) ?? throw new ArgumentException("Promo date must be yyyy-MM-dd."))
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string? NormalizeTime(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var total = TryMinutes(value) ?? throw new ArgumentException("Promo time must be HH:mm.");
        // Rebuilds a zero-padded form, e.g. "9:05" → 545 minutes → "09:05".
        return $"{total / 60:00}:{total % 60:00}";
    }

    public static string? NormalizeWeekdays(string? value) {
        var days = ParseWeekdays(value);
        // Gives a sorted canonical list, e.g. " 7,1,1,9" → "1,7". Null means every day.
        return days.Count == 0 ? null : string.Join(',', days.OrderBy(x => x));
    }
}

public static class AuditArticlePayload
{
    /// <summary>
    /// Captures an article's audited fields so two states can be compared in one audit entry.
    /// </summary>
    public readonly record struct Snapshot(string Name, string Sku, long UnitPriceMinor,
        string VatLetter, string UnitCode, string CategoryCode, bool IsActive,
        bool PromoEnabled, long? PromoPriceMinor, string? PromoStartsOn, string? PromoEndsOn,
        string? PromoDailyFrom, string? PromoDailyTo, string? PromoWeekdays,
        bool VatLetterPending = false, string? Code = null, string? Barcode = null);

    public static Snapshot Capture(Article a)
        => new(a.Name, a.Sku, a.UnitPriceMinor, a.VatLetter, a.UnitCode, a.CategoryCode,
            a.IsActive, a.PromoEnabled, a.PromoPriceMinor, a.PromoStartsOn, a.PromoEndsOn,
            a.PromoDailyFrom, a.PromoDailyTo, a.PromoWeekdays,
            VatLetterPending: a.VatLetterPending,
            Code: a.Code,
            Barcode: a.Barcode);

    public static string From(Snapshot? before, Snapshot after)
        => "para=" + Format(before) + "|pas=" + Format(after);

    /// <summary>
    /// A null snapshot yields an empty string. Fields are joined with ';' as key=value, and values
    /// pass through Clean so they cannot break that layout.
    /// </summary>
    public static string Format(Snapshot? snap) {
        if (snap is not { } s) return "";
        var parts = new List<string> {
            "emri=" + Clean(s.Name), "sku=" + Clean(s.Sku),
            "cmim=" + Coupons.FiscalMoney.FormatUnit(s.UnitPriceMinor),
            "tvsh=" + Clean(s.VatLetter), "njesi=" + Clean(s.UnitCode),
            "kategori=" + Clean(s.CategoryCode), "aktiv=" + (s.IsActive ? "1" : "0"),
            "oferta=" + (s.PromoEnabled ? "1" : "0")
        };
        if (!string.IsNullOrWhiteSpace(s.Barcode)) parts.Add("barkod=" + Clean(s.Barcode));
        // Promo fields appear only while the promo is enabled. A missing promo price is written as
        // 0.
        if (s.PromoEnabled) {
            parts.Add("cmimOferta=" + Coupons.FiscalMoney.FormatUnit(s.PromoPriceMinor ?? 0));
            if (!string.IsNullOrWhiteSpace(s.PromoStartsOn)) parts.Add("ofertaNga=" + Clean(s.PromoStartsOn));
            if (!string.IsNullOrWhiteSpace(s.PromoEndsOn)) parts.Add("ofertaDeri=" + Clean(s.PromoEndsOn));
            if (!string.IsNullOrWhiteSpace(s.PromoDailyFrom) || !string.IsNullOrWhiteSpace(s.PromoDailyTo))
                parts.Add("orar=" + Clean(s.PromoDailyFrom) + "-" + Clean(s.PromoDailyTo));
            if (!string.IsNullOrWhiteSpace(s.PromoWeekdays)) parts.Add("dite=" + Clean(s.PromoWeekdays));
        }
        if (s.VatLetterPending) parts.Add("tvshPritje=1");
        if (!string.IsNullOrEmpty(s.Code)) parts.Add("kodi=" + Clean(s.Code));
        if (!string.IsNullOrWhiteSpace(s.Barcode)) parts.Add("barkod=" + Clean(s.Barcode));
        return string.Join(';', parts);
    }

    // parsimi: (para,pas) çdonjëra mund të mungojë; rekordet e vjetra (vetëm pas) -> (null, pas).
    public static (IReadOnlyDictionary<string,string>? Before, IReadOnlyDictionary<string,string> After) Parse(string? details) {
        var text = details ?? "";
        const string sep = "|pas=";
        int i = text.IndexOf(sep, StringComparison.Ordinal);
        // Without the separator the whole text is treated as the after state and before stays
        // null.
        var beforeText = i < 0 ? "" : text[..i];
        var afterText = i < 0 ? text : text[(i + sep.Length)..];
        if (beforeText.StartsWith("para=", StringComparison.Ordinal)) beforeText = beforeText["para=".Length..];
        var before = beforeText.Length == 0 ? null : Fields(beforeText);
        return (before, Fields(afterText));
    }

    private static Dictionary<string,string> Fields(string text) {
        var d = new Dictionary<string,string>(StringComparer.Ordinal);
        foreach (var kv in text.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
            var seg = kv.IndexOf('=');
            // Segments without '=' or with an empty key are skipped. A repeated key keeps its last
            // value. Values may still contain '='.
            if (seg > 0) d[kv[..seg]] = kv[(seg+1)..];
        }
        return d;
    }

    /// <summary>
    /// Replaces '|' and ';' and line breaks so a value cannot split the record or the field list
    /// when parsed.
    /// </summary>
    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Replace('|', '/').Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
}
