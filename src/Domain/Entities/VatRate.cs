/*
 * Maps one VAT letter to its percent rate, with flags marking it exempt or inactive.
 */
namespace TelvoBex.Domain.Entities;

/// <summary>VAT rate of a TVSH letter.</summary>
public class VatRate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Letter { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public decimal RatePercent { get; set; }
    public bool IsExempt { get; set; }
}
