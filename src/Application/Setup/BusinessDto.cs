namespace TelvoBex.Application.Setup;

/// <summary>
/// A business's identity and contact details, with its logo if one is set.
/// </summary>
public sealed record BusinessDto(
    Guid Id,
    ulong Nui,
    string Name,
    string VatNumber,
    bool IsVatPayer,
    string Address,
    string City,
    string Phone,
    DateTimeOffset CreatedAt,
    bool HasLogo = false,
    string? LogoUrl = null,
    string? IconUrl = null);
