namespace TelvoBex.Features.Reports;

/// <summary>
/// Dimension i një hapësire pune të raportueshme. S'ka emra tabelash/kolonash të hapur:
/// `Key` është i vetmi identifikues i jashtëm.
/// </summary>
public sealed record ReportDimension(string Key, string Type);

/// <summary>Matje agregati. <see cref="Costs"/> = të dhëna kostoje.</summary>
public sealed record ReportMeasure(string Key, string Type, bool Costs = false);

/// <summary>
/// Një hapësirë pune e raportueshme, me dimensionet, matjet dhe filtrat e saj.
/// </summary>
public sealed record ReportSourceInfo(
    string Key,
    bool Costs,
    bool HasPeriod,
    IReadOnlyList<ReportDimension> Dimensions,
    IReadOnlyList<ReportMeasure> Measures,
    IReadOnlyList<string> Filters);
