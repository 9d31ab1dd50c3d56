namespace TelvoBex.Features.Printing;

/// <summary>Production §3.3 S.E.T: print delivery is an OBSERVABLE record. Pending→Printed/Failed.</summary>
public static class PrintJobStatuses
{
    /// <summary>
    /// Stored as text; a job begins as Pending and ends as Printed or Failed.
    /// </summary>
    public const string Pending = "Pending";
    public const string Printed = "Printed";
    public const string Failed = "Failed";
}
