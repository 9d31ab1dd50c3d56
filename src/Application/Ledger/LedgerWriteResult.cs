/*
 * Reports a ledger write's outcome: primary success, secondary configuration and success, and an
 * optional error.
 */
using TelvoBex.Domain;

namespace TelvoBex.Application.Ledger;

public sealed record LedgerWriteResult(
    bool PrimaryOk,
    bool SecondaryConfigured,
    bool SecondaryOk,
    string? Error);
