namespace TelvoBex.Cloud;

/// <summary>
/// Non-success reply from cloud-api, carrying the HTTP status and the optional error code of the
/// <see cref="CloudErrorBody"/> (e.g. "license_invalid", "key_unknown").
/// </summary>
public sealed class CloudApiException(int statusCode, string message, string? code) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string? Code { get; } = code;

    /// <summary>
    /// A definitive refusal: any 4xx except 408 (timeout) and 429 (busy), which are worth retrying.
    /// </summary>
    public bool IsRejection => StatusCode is >= 400 and < 500 and not (408 or 429);
}
