/*
 * Request and response records for bank accounts; neither carries SortOrder or timestamps, and the
 * upsert request has no Id and defaults IsActive to true.
 */
namespace TelvoBex.Features.BankAccounts;

public sealed record BankAccountDto(
    Guid Id,
    string BankName,
    string Iban,
    string? Swift,
    string? AccountHolder,
    string Currency,
    bool IsDefault,
    bool IsActive);

public sealed record UpsertBankAccountRequest(
    string BankName,
    string Iban,
    string? Swift,
    string? AccountHolder,
    string Currency,
    bool IsDefault,
    bool IsActive = true);
