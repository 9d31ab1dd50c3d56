/*
 * Redeem body: activation token, optional label, device kind and optional ATK environment.
 */
namespace TelvoBex.Cloud;

public sealed record CloudRedeemRequest(string Token, string? Label, string Kind, string? AtkEnvironment = null);
