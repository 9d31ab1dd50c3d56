namespace TelvoBex.Features.Stock;

/// <summary>Gjendja e hapjes së ditës; mbetet e hapur derisa të mbyllet — me dorë ose me orarin opsional të mbylljes automatike.</summary>
public sealed record StockOpeningDto(bool Open, DateTimeOffset? Until, DateTimeOffset? ClosedAt);
