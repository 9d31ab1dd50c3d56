/*
 * First-run setup reads demo defaults synchronously, then completes with a FirstRunRequest.
 */
namespace TelvoBex.Application.Setup;

public interface IFirstRunService
{
    DemoDefaultsDto GetDefaults();
    Task<FirstRunResponse> CompleteAsync(FirstRunRequest request, CancellationToken ct = default);
}
