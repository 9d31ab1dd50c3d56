namespace TelvoBex.Infrastructure.Export;

/// <summary>A generated export: the download name, its MIME type and the bytes.</summary>
public sealed record ExportFile(string FileName, string ContentType, byte[] Content);
