namespace TelvoBex.Application.Setup;

public interface IVatRegistrationService
{
    Task<VatStatusDto> StatusAsync(CancellationToken ct = default);

    /// <summary>Pull-side of the pull-then-PUSH contract (ADR-011). Adopts the cloud
    /// answer ONLY when it matches the desired request: applying anything else would
    /// overwrite the intended state. Never throws — returns whether it applied.</summary>
    Task<bool> ApplyFromCloudAsync(bool isVatPayer, string? vatNumber, CancellationToken ct = default);

    /// <summary>ADR-028. Soft for the cloud side: the QUEUE only grows when the cloud rejects.</summary>
    Task<VatReviewDto> GetReviewAsync(CancellationToken ct = default);

    Task<VatReviewResultDto> ApplyReviewAsync(VatReviewRequest request, CancellationToken ct = default);
    Task<int> PendingCountAsync(CancellationToken ct = default);
}
