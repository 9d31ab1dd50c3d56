using System.Text.Json;

namespace TelvoBex.Cloud;

/// <summary>
/// cloud-api client (licence, activation, sync, support, registry, notifications). Failures are
/// thrown as <see cref="CloudApiException"/>; when the cloud is disabled every call throws
/// <see cref="InvalidOperationException"/>.
/// </summary>
public interface ICloudClient
{
    bool IsEnabled { get; }

    Task<CloudDeviceLink> RedeemAsync(string token, string? label, CancellationToken ct = default);

    Task<CloudDeviceLink> ConnectAsync(ulong nui, ulong posId, ulong? branchId, ulong? applicationId,
        CancellationToken ct = default);

    Task<CloudDeviceDto> ActivateAsync(Guid deviceId, DateTimeOffset? certificateExpiresAt,
        CancellationToken ct = default);

    Task<string?> EmailRecoveryKeyAsync(Guid deviceId, string recoveryKey, CancellationToken ct = default);

    Task<CloudLicense> CheckLicenseAsync(Guid deviceId, CancellationToken ct = default);

    Task HeartbeatAsync(Guid deviceId, DateTimeOffset? lastSyncAt = null, ulong? lastCouponNumber = null,
        CancellationToken ct = default);

    Task SendErrorReportsAsync(Guid deviceId, string deviceApiKey,
        IReadOnlyList<CloudErrorReport> errors, CancellationToken ct = default);

    Task<CloudArticleFields> GetArticleFieldsAsync(Guid deviceId, CancellationToken ct = default);

    Task<CloudBusinessChangeRequest> CreateBusinessChangeRequestAsync(
        Guid deviceId, CloudCreateBusinessChangeRequest request, CancellationToken ct = default);

    Task<CloudSupportTicket> CreateSupportTicketAsync(
        Guid deviceId, CloudCreateSupportTicket request, CancellationToken ct = default);

    Task<IReadOnlyList<CloudSupportTicketSummary>> ListSupportTicketsAsync(
        Guid deviceId, CancellationToken ct = default);

    Task<CloudSupportTicket> GetSupportTicketAsync(Guid deviceId, Guid ticketId, CancellationToken ct = default);

    Task<CloudSupportTicket> ReplySupportTicketAsync(
        Guid deviceId, Guid ticketId, CloudSupportReply reply, CancellationToken ct = default);

    Task<IReadOnlyList<CloudBusinessChangeRequest>> ListBusinessChangeRequestsAsync(
        Guid deviceId, CancellationToken ct = default);

    Task<CloudRegistryBusiness?> GetRegistryBusinessAsync(Guid deviceId, string nui, CancellationToken ct = default);

    Task<CloudRegistryBusiness> ContributeRegistryBusinessAsync(
        Guid deviceId, CloudRegistryContribution body, CancellationToken ct = default);

    Task SendSecurityEventsAsync(Guid deviceId, IReadOnlyList<CloudSecurityEvent> events, CancellationToken ct = default);

    Task<CloudCouponIngestResponse> IngestCouponsAsync(CloudCouponIngestRequest request, CancellationToken ct = default);

    Task<CloudCatalogIngestResponse> IngestCatalogAsync(CloudCatalogIngestRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<CloudCatalogArticle>> ListArticlesAsync(Guid businessId,
        DateTimeOffset? since = null, CancellationToken ct = default);

    Task<CloudConsentResult> SetDataConsentAsync(Guid deviceId, bool granted, CancellationToken ct = default);

    Task<IReadOnlyList<CloudNotification>> GetNotificationsAsync(Guid deviceId, CancellationToken ct = default);

    Task MarkNotificationReadAsync(Guid deviceId, Guid notificationId, CancellationToken ct = default);

    Task<JsonElement?> GetLimitedUpdateManifestAsync(Guid deviceId, CancellationToken ct = default);
}
