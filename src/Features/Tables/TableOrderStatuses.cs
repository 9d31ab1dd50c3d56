namespace TelvoBex.Features.Tables;

/// <summary>Static status names for table orders/tabs.</summary>
public static class TableOrderStatuses
{
    /// <summary>Open.</summary>
    public const string Open = "Open";

    /// <summary>Paid.</summary>
    public const string Paid = "Paid";

    /// <summary>Cancelled.</summary>
    public const string Cancelled = "Cancelled";
}
