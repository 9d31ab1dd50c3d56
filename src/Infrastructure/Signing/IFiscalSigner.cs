namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// Signs and verifies the fiscal messages with the agent's own key and certificate.
/// </summary>
public interface IFiscalSigner
{
    /// <summary>True once signing is possible.</summary>
    bool IsReady { get; }

    /// <summary>Signs a Base64 protobuf and returns the signature as Base64.</summary>
    string SignBase64Protobuf(string base64Protobuf);

    /// <summary>Verifies a Base64 signature of a Base64 protobuf.</summary>
    bool VerifyBase64Protobuf(string base64Protobuf, string base64Signature);
}
