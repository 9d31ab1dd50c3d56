namespace TelvoBex.Application.Setup;

/// <summary>VAT registration status: articles still waiting for a VAT letter, and the payer flag.</summary>
public sealed record VatStatusDto(int PendingCount, bool IsVatPayer, string? VatNumber);
