namespace TelvoBex.Features.Debts;

/// <summary>A customer who owes money, plus their debt entries.</summary>
public sealed record DebtAccountDto(
    DebtCustomerDto Customer,
    IReadOnlyList<DebtEntryDto> Entries);

/// <summary>
/// A customer's standing credit: whether they're allowed to owe (Allowed), their
/// limit, the running balance they owe, and the remaining headroom.
/// <c>BalanceMinor</c> / <c>LimitMinor</c> / <c>AvailableMinor</c> are in minor units (kuruş).
/// </summary>
public sealed record DebtCreditDto(
    Guid PartnerId,
    bool Allowed,
    long BalanceMinor,
    long? LimitMinor,
    long? AvailableMinor);

/// <summary>Request to set a customer's credit allowance, limit and due period.</summary>
public sealed record SetCustomerCreditRequest(
    bool Allowed,
    long? LimitMinor,
    int? DueDays);

/// <summary>A payment (tahsilat) toward a customer's debt.</summary>
public sealed record DebtPaymentRequest(
    long AmountMinor,
    string Method,
    string? Note);

/// <summary>A reversal (iptal) of a mistaken customer payment (tahsilat), with its reason.</summary>
public sealed record DebtReverseRequest(string Reason);

/// <summary>A customer on the debts screen: credit terms, balance, since when it is owed and whether it is late.</summary>
public sealed record DebtCustomerDto(
    Guid PartnerId,
    string Name,
    string? Phone,
    bool Allowed,
    long? LimitMinor,
    int? DueDays,
    long BalanceMinor,
    DateTimeOffset? Since,
    DateTimeOffset? LastPaymentAt,
    bool Late);

/// <summary>One ledger row with the running balance after it; Reversed marks a payment a later reversal cancelled.</summary>
public sealed record DebtEntryDto(
    Guid Id,
    string Kind,
    long AmountMinor,
    long BalanceMinor,
    string? CouponNumber,
    string? Method,
    string? Note,
    DateTimeOffset OccurredAt,
    string? OperatorName,
    bool Reversed);
