namespace TelvoBex.Features.BusinessRequests;

/// <summary>The values a request asks to change in the shop's identity record; unset ones stay as they are.</summary>
public sealed record BusinessChangeValues(
    string? Name = null,
    string? UnitName = null,
    string? Address = null,
    string? City = null,
    string? Phone = null,
    bool? IsVatPayer = null,
    string? VatNumber = null);

/// <summary>A request to change the shop's identity record, with an optional note.</summary>
public sealed record SendBusinessChangeRequest(BusinessChangeValues Changes, string? Note);
