namespace TelvoBex.Features.Purchases;

/// <summary>Purchase statuses.</summary>
public static class PurchaseStatuses
{
    /// <summary>Posted status.</summary>
    public const string Posted = "Posted";
    /// <summary>Cancelled status.</summary>
    public const string Cancelled = "Cancelled";
}

/// <summary>Purchase order statuses.</summary>
public static class PurchaseOrderStatuses
{
    /// <summary>Open.</summary>
    public const string Open = "Open";
    /// <summary>Sent.</summary>
    public const string Sent = "Sent";
    /// <summary>Partly received.</summary>
    public const string PartlyReceived = "PartlyReceived";
    /// <summary>Received.</summary>
    public const string Received = "Received";
    /// <summary>Cancelled.</summary>
    public const string Cancelled = "Cancelled";
}
