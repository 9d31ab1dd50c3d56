/*
 * Carries a single flag saying whether cloud consent is granted.
 */
namespace TelvoBex.Endpoints.Cloud;

public sealed record SetCloudConsentRequest(bool Granted);
