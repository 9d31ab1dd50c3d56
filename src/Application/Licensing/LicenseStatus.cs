namespace TelvoBex.Application.Licensing;

/// <summary>
/// Where this POS stands right now. Deliberately ignorant of the transport
/// and the secret store, like the other Application services — the cloud
/// client and the key store sit behind their own interfaces.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    bool Allowed,
    string? Message,
    DateTimeOffset? LastVerifiedAt,
    DateTimeOffset? GraceEndsAt,
    int? DaysLeft);
