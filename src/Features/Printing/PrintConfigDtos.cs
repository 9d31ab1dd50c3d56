/*
 * Declares the data shapes for print destinations and print routes, with read models for output
 * and request bodies whose DataAnnotations attributes limit name length, paper width and copy
 * count.
 */
using System.ComponentModel.DataAnnotations;

namespace TelvoBex.Features.Printing;

public sealed record PrintDestinationDto(
    Guid Id, string Name, string Kind, string? Host, int? Port, string? PrinterName,
    int PaperWidthMm, string LabelLanguage, int? LabelWidthMm, int? LabelHeightMm,
    int? Dpi, string? EmailTo, int Copies, bool IsActive);

/// <summary>
/// Range applies only when a value is given, so a null PaperWidthMm or Copies passes validation.
/// </summary>
public sealed record UpsertPrintDestinationRequest(
    [property: Required, StringLength(128, MinimumLength = 1)] string Name,
    [property: Required] string Kind,
    string? Host = null, int? Port = null, string? PrinterName = null,
    [property: Range(1, 999)] int? PaperWidthMm = null,
    string? LabelLanguage = null,
    int? LabelWidthMm = null, int? LabelHeightMm = null, int? Dpi = null,
    string? EmailTo = null,
    [property: Range(1, 20)] int? Copies = null,
    bool IsActive = true);

public sealed record PrintRouteDto(string Purpose, string? CategoryCode, Guid DestinationId);

/// <summary>
/// Required rejects a null Routes list but accepts an empty one.
/// </summary>
public sealed record SetPrintRoutesRequest(
    [property: Required] IReadOnlyList<PrintRouteDto> Routes);
