namespace TelvoBex.Features.Accounting;

/// <summary>The business details of the accounting setup.</summary>
public sealed record AccountingBusinessDto(string Name, ulong Nui, string? Address, string? City, bool IsVatPayer, string? VatNumber);

/// <summary>
/// NeedsSetup tells the client to show the setup flow; Business carries the current details either
/// way.
/// </summary>
public sealed record AccountingSetupStatusDto(bool NeedsSetup, AccountingBusinessDto Business);
