using System.Collections.Generic;

namespace TelvoBex.Application.Setup
{
    /// <summary>One payment method row (POS Settings → Payments allowlist).</summary>
    public sealed record PaymentMethodOptionDto(string Id, string Label, bool Enabled);

    /// <summary>Full payment method allowlist.</summary>
    public sealed record PaymentSettingsDto(IReadOnlyList<PaymentMethodOptionDto> Methods);

    /// <summary>Enable/disable payment methods by method id.</summary>
    public sealed record UpsertPaymentSettingsRequest(IReadOnlyList<string> Enabled);
}
