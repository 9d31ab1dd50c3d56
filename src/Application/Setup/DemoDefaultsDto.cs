/*
 * Carries the demo credential values, with the ATK environment as text.
 */
namespace TelvoBex.Application.Setup;

public sealed record DemoDefaultsDto(
    ulong ApplicationId,
    ulong Nui,
    string FiscalizationNo,
    ulong BranchId,
    ulong PosId,
    string AtkEnvironment);
