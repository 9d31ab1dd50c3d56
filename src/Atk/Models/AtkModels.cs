using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelvoBex.Atk.Models;

/// <summary>Body of <c>POST /ca/verify/{nui}</c>; the NUI goes in the path.</summary>
public sealed class AtkVerifyRequest
{
    [JsonPropertyName("fiscalization_no")]
    public string FiscalizationNo { get; set; } = string.Empty;

    [JsonPropertyName("pos_id")]
    public long PosId { get; set; }

    [JsonPropertyName("branch_no")]
    public long BranchId { get; set; }

    [JsonPropertyName("application_id")]
    public long ApplicationId { get; set; }
}

public sealed class AtkVerifyResponse
{
    [JsonPropertyName("business_name")]
    public string? BusinessName { get; set; }

    /// <summary>ATK sends the code as a number; a string is accepted too.</summary>
    [JsonPropertyName("verification_code")]
    public JsonElement? VerificationCode { get; set; }
}

/// <summary>Body of <c>POST /ca/signcsr</c>.</summary>
public sealed class AtkSignCsrRequest
{
    [JsonPropertyName("business_name")]
    public string BusinessName { get; set; } = string.Empty;

    [JsonPropertyName("business_id")]
    public long BusinessId { get; set; }

    [JsonPropertyName("branch_id")]
    public long BranchId { get; set; }

    [JsonPropertyName("verification_no")]
    public string VerificationCode { get; set; } = string.Empty;

    [JsonPropertyName("pos_id")]
    public long PosId { get; set; }

    [JsonPropertyName("application_id")]
    public long ApplicationId { get; set; }

    /// <summary>PEM certificate signing request.</summary>
    [JsonPropertyName("csr")]
    public string Csr { get; set; } = string.Empty;
}

public sealed class AtkSignCsrResponse
{
    /// <summary>PEM certificate issued by ATK.</summary>
    [JsonPropertyName("signed_certificate")]
    public string? SignedCertificate { get; set; }
}

/// <summary>Body of <c>POST /pos/coupon</c>.</summary>
public sealed class AtkPosCouponRequest
{
    /// <summary>The PosCoupon protobuf, Base64.</summary>
    [JsonPropertyName("details")]
    public string Details { get; set; } = string.Empty;

    /// <summary>Signature over the Base64 text, Base64.</summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

public sealed class AtkPosCouponResponse
{
    [JsonPropertyName("transaction_id")]
    public JsonElement? TransactionId { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>The transaction id, whether ATK sent it as a number or as a string.</summary>
    public long? TryTransactionId()
    {
        if (TransactionId is not { } id) return null;
        if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var n)) return n;
        if (id.ValueKind == JsonValueKind.String
            && long.TryParse(id.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
            return s;
        return null;
    }
}
