/*
 * Immutable request and result records for table-order actions: each request carries a single id
 * or guest count.
 */
namespace TelvoBex.Features.Tables;

using TelvoBex.Features.Printing;

public sealed record MoveOrderRequest(Guid TableId);
public sealed record MergeOrderRequest(Guid IntoOrderId);
public sealed record TransferOrderRequest(Guid WaiterId);
public sealed record SetGuestsRequest(int Guests);
/// <summary>
/// Bundles an order with its lines and print jobs in one result.
/// </summary>
public sealed record OrderPrintedDto(TableOrderDto Order, IReadOnlyList<TableOrderLineDto> Lines, IReadOnlyList<PrintJobDto> Prints);
public sealed record SentLinesDto(TableOrderDto Order, IReadOnlyList<TableOrderLineDto> Sent);
