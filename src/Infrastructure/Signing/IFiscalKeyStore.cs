namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// Holds the agent's own signing identity: the private key, the issued certificate and the PKI metadata.
/// </summary>
public interface IFiscalKeyStore
{
    /// <summary>Absolute path of the private key PEM.</summary>
    string PrivateKeyPath { get; }

    /// <summary>Absolute path of the certificate PEM.</summary>
    string CertificatePath { get; }

    /// <summary>Absolute path of the metadata file.</summary>
    string MetadataPath { get; }

    /// <summary>Whether a usable private key exists.</summary>
    bool HasPrivateKey { get; }

    /// <summary>Whether a certificate has been installed.</summary>
    bool HasCertificate { get; }

    /// <summary>Creates the key storage when missing.</summary>
    bool EnsureCreated();

    /// <summary>Generates a key pair, persists the private key and returns the public key PEM.</summary>
    string GenerateAndSavePrivateKey();

    /// <summary>Returns the persisted private key PEM, or null when missing.</summary>
    string? ReadPrivateKeyPem();

    /// <summary>Persists a private key PEM and overwrites any existing key.</summary>
    void SavePrivateKeyPem(string pem);

    /// <summary>Returns the certificate PEM, or null when missing.</summary>
    string? ReadCertificatePem();

    /// <summary>Persists a certificate PEM.</summary>
    void SaveCertificatePem(string pem);

    /// <summary>Returns the stored metadata document.</summary>
    PkiMetadata ReadMetadata();

    /// <summary>Persists the metadata document.</summary>
    void SaveMetadata(PkiMetadata metadata);

    /// <summary>Stores the pending cloud link.</summary>
    void SavePendingCloudLink(PendingCloudLink link);

    /// <summary>Returns the pending cloud link, or null when none is stored.</summary>
    PendingCloudLink? ReadPendingCloudLink();

    /// <summary>Clears the pending cloud link.</summary>
    void ClearPendingCloudLink();
}
