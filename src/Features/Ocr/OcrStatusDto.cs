/*
 * Records that report the reading status, and two requests that each carry a single on/off flag,
 * one for AI reading and one for consent.
 */
namespace TelvoBex.Features.Ocr;

/// <summary>
/// The last six parameters have defaults, so a caller may leave them out.
/// </summary>
public sealed record OcrStatusDto(
    bool ModuleEnabled,
    bool CloudLinked,
    DateTimeOffset? ConsentAt,
    string? ConsentBy,
    int? UsedThisMonth,
    int? MonthlyLimit,
    bool? CloudConfigured,
    string Explanation,
    bool LocalPhotos = false,
    int? AiUsedToday = null,
    int? AiDailyLimit = null,
    bool AiEnabled = true,
    string? LocalProblem = null,
    string? LocalEngine = null);

public sealed record OcrAiRequest(bool Enabled);

public sealed record OcrConsentRequest(bool Granted);
