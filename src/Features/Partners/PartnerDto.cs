using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

namespace TelvoBex.Features.Partners;

/// <summary>API view of a partner (customer or supplier).</summary>
public sealed record PartnerDto(
    Guid Id,
    string Name,
    string? LegalName,
    bool IsCustomer,
    bool IsSupplier,
    string? Kind,
    string? Nui,
    string? FiscalNumber,
    string? PersonalNumber,
    bool IsVatPayer,
    string? VatNumber,
    string? Country,
    string? ForeignTaxId,
    string? Address,
    string? City,
    string? Phone,
    string? Email,
    string? ContactPerson,
    int? PaymentTermsDays,
    string? Iban,
    string? Notes,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? Origin,
    string? BusinessType = null,
    string? Activity = null,
    string? Website = null,
    string? ArbkStatus = null,
    DateTimeOffset? ArbkCheckedAt = null,
    Guid? InvoiceTemplateId = null
);
