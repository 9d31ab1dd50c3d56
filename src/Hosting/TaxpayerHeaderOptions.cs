/*
 * Settings bound from the "Taxpayer" section; Name defaults to empty and Nui to zero.
 */
namespace TelvoBex.Hosting;

public sealed class TaxpayerHeaderOptions
{
    public const string SectionName = "Taxpayer";

    public string Name { get; set; } = "";

    public ulong Nui { get; set; }

    public string? Phone { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }
}
