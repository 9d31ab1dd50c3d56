namespace TelvoBex.Features.Printing;

/// <summary>
/// A print ticket (kitchen/bar order, test print, label) as it is stored in
/// <see cref="PrintJob.Document"/>: a title, header lines, item lines and a footer.
/// </summary>
public sealed record TicketDocument(
    string Title,
    IReadOnlyList<string> Header,
    IReadOnlyList<TicketLine> Lines,
    string? Footer);

/// <summary>One ticket line: the quantity as printed, the item name, an optional note; voided lines print struck.</summary>
public sealed record TicketLine(string Quantity, string Name, string? Note, bool Voided);
