namespace TelvoBex.Features.Ocr;

/// <summary>Leximi nuk mund të bëhet tani (pa motor, pa pëlqim ose pa cloud). Mesazhi është për përdoruesin.</summary>
public sealed class OcrUnavailableException(string message) : Exception(message);
