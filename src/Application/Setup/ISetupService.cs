/*
 * Administers the business and its branches, POS devices and operators. Each of these has list or
 * get calls plus create and update calls, and each call returns the matching DTO. Every business
 * change, including VAT registration and setting or deleting the logo, returns the updated
 * BusinessDto. Operator create, update and delete take an optional actorRole, which is null by
 * default.
 */
namespace TelvoBex.Application.Setup;

public interface ISetupService
{
    Task<SetupSummaryDto> GetSummaryAsync(CancellationToken ct = default);

    Task<BusinessDto> GetBusinessAsync(CancellationToken ct = default);

    Task<BusinessDto> UpsertBusinessAsync(UpsertBusinessRequest request, CancellationToken ct = default);

    /// <summary>
    /// isVatPayer and the nullable vatNumber are always set together in one call.
    /// </summary>
    Task<BusinessDto> SetVatRegistrationAsync(bool isVatPayer, string? vatNumber, CancellationToken ct = default);

    /// <summary>
    /// The logo arrives as a base64 string rather than raw bytes.
    /// </summary>
    Task<BusinessDto> SetLogoAsync(string imageBase64, CancellationToken ct = default);

    Task<BusinessDto> DeleteLogoAsync(CancellationToken ct = default);

    Task<IReadOnlyList<BranchDto>> ListBranchesAsync(CancellationToken ct = default);

    Task<BranchDto> CreateBranchAsync(UpsertBranchRequest request, CancellationToken ct = default);

    Task<BranchDto> UpdateBranchAsync(Guid id, UpsertBranchRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<PosDeviceDto>> ListPosDevicesAsync(CancellationToken ct = default);

    Task<PosDeviceDto> CreatePosDeviceAsync(UpsertPosDeviceRequest request, CancellationToken ct = default);

    Task<PosDeviceDto> UpdatePosDeviceAsync(Guid id, UpsertPosDeviceRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<OperatorDto>> ListOperatorsAsync(CancellationToken ct = default);

    Task<OperatorDto> CreateOperatorAsync(UpsertOperatorRequest request, string? actorRole = null, CancellationToken ct = default);

    Task<OperatorDto> UpdateOperatorAsync(Guid id, UpsertOperatorRequest request, string? actorRole = null, CancellationToken ct = default);

    /// <summary>
    /// Deleting an operator returns an OperatorDeleteResult, not an OperatorDto.
    /// </summary>
    Task<OperatorDeleteResult> DeleteOperatorAsync(Guid id, string? actorRole = null, CancellationToken ct = default);

    /// <summary>
    /// The admin PIN reset has its own request and response pair, separate from the operator
    /// update.
    /// </summary>
    Task<ResetAdminPinResponse> ResetAdminPinAsync(ResetAdminPinRequest request, CancellationToken ct = default);
}
