using System;

namespace TelvoBex.Cloud;

/// <summary>
/// The field values proposed for change on one company - its name, unit name, address,
/// city, phone and VAT settings. All fields are optional.
/// </summary>
public sealed record CloudBusinessChangeValues(
    string? Name,
    string? UnitName,
    string? Address,
    string? City,
    string? Phone,
    bool? IsVatPayer,
    string? VatNumber);

/// <summary>
/// The create-request body. <see cref="Note"/> is an optional free-text comment.
/// </summary>
public sealed record CloudCreateBusinessChangeRequest(
    string RequestedBy,
    CloudBusinessChangeValues Changes,
    string? Note);

/// <summary>
/// One change-request row, with its status and, once resolved, the resolution time and note.
/// </summary>
public sealed record CloudBusinessChangeRequest(
    Guid Id,
    string RequestedBy,
    CloudBusinessChangeValues Changes,
    string? Note,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    string? ResolutionNote);
