using TelvoBex.Cloud;

namespace TelvoBex.Application.Cloud;

/// <summary>
/// Read cloud catalog into the local cache (ADR-011) and push pending local catalog
/// changes. Production §2.2: barcode search reads ONE table, ruled 'never a network
/// call in the customer's face' — so the cache is WARMED, here, in the background.
///
/// ADR-015: the assortment is NOT here — pull AND push live on the license heartbeat.
/// </summary>
public interface ICloudCatalogSyncService
{
    /// <summary>
    /// Returns the count of pending local changes that were pushed.
    /// </summary>
    Task<int> PushPendingAsync(CancellationToken ct = default);
    /// <summary>
    /// Pulls the cloud catalog into the local cache so barcode lookups never wait on the network.
    /// </summary>
    Task<CloudCatalogSyncResult> SyncAsync(CancellationToken ct = default);
}
