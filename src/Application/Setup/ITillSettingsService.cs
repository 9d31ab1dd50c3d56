using TelvoBex.Domain.Enums;

namespace TelvoBex.Application.Setup;

public interface ITillSettingsService
{
    /// <summary>Enabled methods in settings; empty/missing ⇒ seed defaults [Cash, CreditCard, Voucher].</summary>
    Task<PaymentSettingsDto> GetPaymentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Replaces the set of enabled payment methods.
    /// </summary>
    Task<PaymentSettingsDto> UpsertPaymentsAsync(UpsertPaymentSettingsRequest request, CancellationToken ct = default);

    /// <summary>Payment-page membership check for sale issuance (unknown names fail at request parse, not here).</summary>
    Task<IReadOnlySet<PaymentMethod>> GetEnabledMethodsAsync(CancellationToken ct = default);

    Task<RoleAccessDto> GetRoleAccessAsync(CancellationToken ct = default);

    /// <summary>
    /// Replaces the table of which role may use which part of the till.
    /// </summary>
    Task<RoleAccessDto> UpsertRoleAccessAsync(UpsertRoleAccessRequest request, CancellationToken ct = default);

    Task<UiLanguageDto> GetUiLanguageAsync(CancellationToken ct = default);

    Task<UiLanguageDto> UpsertUiLanguageAsync(UpsertUiLanguageRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns the stored print destination.
    /// </summary>
    Task<string> GetPrinterQueueAsync(CancellationToken ct = default);

    /// <summary>§2.6 destination: a Windows queue by NAME, a file folder, or an email recipient.</summary>
    Task<string> UpsertPrinterQueueAsync(string queue, CancellationToken ct = default);

    /// <summary>§1.13 roll width: 80 or 57 mm; COERCED to 80 until a 57mm printed sample is accepted.</summary>
    Task<int> UpsertPrinterPaperAsync(int paperMm, CancellationToken ct = default);

    /// <summary>Documented audit-PDF password (master §2.14): only WHETHER one is on file crosses the wire.</summary>
    Task<AtkAuditStatusDto> GetAtkAuditAsync(CancellationToken ct = default);

    /// <summary>Admin-push half (cloud→agent): the cloud holds the audit password, so it can propagate a rotation. Sanctioned bypass.</summary>
    Task<bool> ApplyAtkAuditPasswordFromCloudAsync(string password, CancellationToken ct = default);

    /// <summary>Needs no enrollment or network — an untested password submitted to raamot_ktovet would burn an audit.</summary>
    Task<AtkAuditVerifyResult> VerifyAtkAuditPasswordAsync(string password, CancellationToken ct = default);
}
