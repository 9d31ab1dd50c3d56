using Microsoft.EntityFrameworkCore;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// Thrown when a sales book has errors and is not generated; carries the list of issues found.
/// </summary>
public sealed class SalesBookInvalidException(IReadOnlyList<SalesBookIssueDto> issues)
    : InvalidOperationException("Libri ka gabime: rregullojini para se ta gjeneroni.")
{
    /// <summary>
    /// Callers can read this list to show every problem at once instead of only the exception
    /// message.
    /// </summary>
    public IReadOnlyList<SalesBookIssueDto> Issues { get; } = issues;
}
