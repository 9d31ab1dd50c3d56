/*
 * Request record batches security events in a read-only list; the response carries an integer
 * Accepted count.
 */
namespace TelvoBex.Cloud;

using System.Collections.Generic;

public sealed record CloudSecurityEventsRequest(IReadOnlyList<CloudSecurityEvent> Events);

public sealed record CloudSecurityEventsResponse(int Accepted);
