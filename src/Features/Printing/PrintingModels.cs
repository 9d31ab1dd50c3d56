#nullable enable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Printing;

// ============================================================================================
// Printing — destinations, routes and jobs for getting documents onto paper.
// ============================================================================================

/// <summary>Where a job can be sent.</summary>
public static class PrintKinds
{
    /// <summary>A browser-registered till receipt printer.</summary>
    public const string Till = "till";

    /// <summary>A receipt printer on the LAN.</summary>
    public const string NetworkReceipt = "network";

    /// <summary>A receipt printer in the host OS queue.</summary>
    public const string SystemReceipt = "system";

    /// <summary>ZPL / TSPL label printer.</summary>
    public const string Label = "label";

    /// <summary>A document sent to the OS print queue.</summary>
    public const string Document = "document";

    /// <summary>Email — for "send a receipt" style jobs.</summary>
    public const string Email = "email";

    /// <summary>
    /// Used to check an incoming kind; a value outside this set is not one of the known kinds.
    /// </summary>
    public static readonly HashSet<string> All = new() { Till, NetworkReceipt, SystemReceipt, Label, Document, Email };
}

/// <summary>The common label-printer languages.</summary>
public static class LabelLanguages
{
    public const string Zpl = "zpl";
    public const string Tspl = "tspl";
    /// <summary>
    /// Only these two languages are listed; a label destination is expected to name one of them.
    /// </summary>
    public static readonly HashSet<string> All = new() { Zpl, Tspl };
}

/// <summary>What a print job is FOR — also the routing key for "send this to the right printer".</summary>
public static class PrintPurposes
{
    public const string Kitchen = "kitchen";
    /// <summary>
    /// Kitchen is currently the only purpose, so routing and jobs use it as their default.
    /// </summary>
    public static readonly HashSet<string> All = new() { Kitchen };
}

// ---- Entities -------------------------------------------------------------------------------

/// <summary>
/// A printer the platform can push to. Config for the network/label kinds is plain columns.
/// </summary>
public sealed class PrintDestination
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// A new destination defaults to the till kind until a request sets another.
    /// </summary>
    public string Kind { get; set; } = PrintKinds.Till;

    // network
    public string? Host { get; set; }
    /// <summary>
    /// Nullable because only network printers use host and port; other kinds leave both empty.
    /// </summary>
    public int? Port { get; set; }

    // system / document
    public string? PrinterName { get; set; }

    // label
    public string? LabelLanguage { get; set; }
    /// <summary>
    /// Label size and resolution are nullable and used only by the label kind.
    /// </summary>
    public int? LabelWidthMm { get; set; }
    public int? LabelHeightMm { get; set; }
    public int? Dpi { get; set; }

    // email
    public string? EmailTo { get; set; }

    /// <summary>
    /// Defaults to 80 mm and applies to receipt printers; other kinds keep the value but do not use
    /// it.
    /// </summary>
    public int PaperWidthMm { get; set; } = 80;  // receipt printers
    /// <summary>
    /// Defaults to one copy per job.
    /// </summary>
    public int Copies { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Routes a job's purpose (and optionally a category) to a destination — "kitchen tickets go to the
/// printer at the bar".
/// </summary>
public sealed class PrintRoute
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Purpose { get; set; } = PrintPurposes.Kitchen;
    /// <summary>
    /// A null CategoryCode is the purpose-wide fallback, used when no category-specific route
    /// matches.
    /// </summary>
    public string? CategoryCode { get; set; }     // null = the purpose-wide default
    /// <summary>
    /// Not mapped as a foreign key, so a route can outlive the destination it names.
    /// </summary>
    public Guid DestinationId { get; set; }
}

/// <summary>
/// A unit of printing work.
/// </summary>
public sealed class PrintJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DestinationId { get; set; }
    public string Purpose { get; set; } = PrintPurposes.Kitchen;
    public string Title { get; set; } = "";
    /// <summary>
    /// Holds the rendered payload so a retry can resend it without rendering again.
    /// </summary>
    public string Document { get; set; } = "";    // the rendered payload
    /// <summary>
    /// Starts as Pending; the Status column is limited to 12 characters, so longer status names
    /// would not fit.
    /// </summary>
    public string Status { get; set; } = "Pending";
    /// <summary>
    /// Counts send attempts and is reported to the UI along with LastError.
    /// </summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? PrintedAt { get; set; }
    public Guid? OperatorId { get; set; }
}
