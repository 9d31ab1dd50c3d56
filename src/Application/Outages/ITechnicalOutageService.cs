/*
 * Records when a service becomes unreachable, with a reason and kind, and when it is restored.
 * Callers can read the open outage, which may be null, or list all outages.
 */
namespace TelvoBex.Application.Outages;

public interface ITechnicalOutageService
{
    Task NoteUnreachableAsync(string reason, string kind, CancellationToken ct = default);
    Task NoteRestoredAsync(CancellationToken ct = default);
    Task<TechnicalOutageDto?> GetOpenAsync(CancellationToken ct = default);
    Task<TechnicalOutageListDto> ListAsync(CancellationToken ct = default);
}
