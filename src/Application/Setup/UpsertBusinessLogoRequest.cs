namespace TelvoBex.Application.Setup;

/// <summary>A base64-encoded logo image.</summary>
public sealed record UpsertBusinessLogoRequest(string ImageBase64);
