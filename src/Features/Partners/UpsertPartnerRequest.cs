/*
 * Defines the body used by both partner create and update, and the exception that the endpoints
 * turn into a 409 response.
 */
namespace TelvoBex.Features.Partners;

/// <summary>
/// Only Name, IsCustomer, IsSupplier and Kind are required. Every other member is optional and
/// defaults to null, except IsVatPayer, which defaults to false, and IsActive, which defaults to
/// true.
/// </summary>
public sealed record UpsertPartnerRequest(
    string      Name,
    bool        IsCustomer,
    bool        IsSupplier,
    string      Kind,
    string?     LegalName        = null,
    string?     Nui              = null,
    string?     FiscalNumber     = null,
    string?     PersonalNumber   = null,
    bool        IsVatPayer       = false,
    string?     VatNumber        = null,
    string?     Country          = null,
    string?     ForeignTaxId     = null,
    string?     Address          = null,
    string?     City             = null,
    string?     Phone            = null,
    string?     Email            = null,
    string?     ContactPerson    = null,
    int?        PaymentTermsDays = null,
    string?     Iban             = null,
    string?     Notes            = null,
    bool        IsActive = true,
    string?     BusinessType = null,
    string?     Activity     = null,
    string?     Website      = null,
    string?     ArbkStatus   = null);

public sealed class DuplicatePartnerException : Exception
{
    public Guid ExistingId { get; }

    /// <summary>
    /// ExistingId is kept apart from the message, so the 409 body can report which partner the
    /// duplicate matches.
    /// </summary>
    public DuplicatePartnerException(Guid existingId, string message) : base(message)
    {
        ExistingId = existingId;
    }
}
