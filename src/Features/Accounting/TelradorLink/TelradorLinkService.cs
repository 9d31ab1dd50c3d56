using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Setup;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>The parameters of one login - where the other instance is and who is asking.</summary>
public sealed record TelradorLinkCredentials(string Url, string Code, string Pin)
{
    /// <summary>Identifies one set of credentials, so a remembered bearer is never reused for another.</summary>
    public string Key => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Url}\n{Code}\n{Pin}")));

    /// <summary>
    /// The PIN is masked so logging the record never prints it.
    /// </summary>
    public override string ToString() => $"TelradorLinkCredentials({Url}, {Code}, ****)";
}

/// <summary>What the settings screen shows about the link.</summary>
public sealed record TelradorLinkDto(string TelradorUrl, string OperatorCode, bool HasPin, DateTimeOffset? LastSyncAt, string? LastError, int Coupons, int Articles);
