namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// A refusal from the remote TELRADOR while reading it. <see cref="Kind"/> says where it
/// broke. <see cref="RetryAfter"/> carries the lockout time when TELRADOR sent one.
/// </summary>
public sealed class TelradorLinkException : Exception
{
    public TelradorLinkException(string message, TelradorLinkFailure kind, TimeSpan? retryAfter = null, Exception? inner = null)
        : base(message, inner)
    {
        // Callers branch on Kind rather than on the message text, which is in the operator's
        // language.
        Kind = kind;
        RetryAfter = retryAfter;
    }

    public TelradorLinkFailure Kind { get; }
    public TimeSpan? RetryAfter { get; }
}
