/*
 * Holds the company record that owns branches, operators and articles. A new instance gets a fresh
 * Guid and a UTC creation time, and its three lists start empty rather than null.
 */
namespace TelvoBex.Domain.Entities;

/// <summary>Subject of the program (company).</summary>
public class Business
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>NUI.</summary>
    public ulong Nui { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    /// <summary>VAT number.</summary>
    public string? VatNumber { get; set; }
    public bool IsVatPayer { get; set; }
    /// <summary>Phone number.</summary>
    public string? Phone { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<Branch> Branches { get; set; } = [];
    public List<Operator> Operators { get; set; } = [];
    public List<Article> Articles { get; set; } = [];
}
