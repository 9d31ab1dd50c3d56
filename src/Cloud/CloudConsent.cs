/*
 * Immutable records describing a requested cloud consent change and the consent state it yields.
 */
namespace TelvoBex.Cloud;

public sealed record CloudConsentRequest(bool Granted);

public sealed record CloudConsent(
    bool Granted,
    DateTimeOffset? GrantedAt,
    string? GrantedBy);

public sealed record CloudConsentResult(
    CloudConsent Consent,
    int DeletedCoupons,
    int DeletedArticles);
