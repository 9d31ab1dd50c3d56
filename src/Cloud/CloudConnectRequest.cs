namespace TelvoBex.Cloud;

/// <summary>Body of the connect call for an already-registered device.</summary>
public sealed record CloudConnectRequest(ulong Nui, ulong AtkPosId, ulong? AtkBranchId, ulong? ApplicationId);
