/*
 * Body of the activated call, carrying the optional certificate expiry.
 */
namespace TelvoBex.Cloud;

public sealed record CloudActivateRequest(DateTimeOffset? CertificateExpiresAt);
