namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>TELRADOR-link נכשל: סיבה טכנית — לא מוצגת ללקוח כהודעת שגיאה.</summary>
public enum TelradorLinkFailure
{
    /// <summary>
    /// The technical reason kept for logs and never shown to the customer.
    /// </summary>
    Unreachable,
    AuthFailed,
    Locked,
    Rejected,
    Protocol
}
