namespace TelvoBex.Infrastructure.Security;

public sealed partial class DataAccessDeniedException
{
  /// <summary>
  /// Keeps the denied path on the exception as well as in its message.
  /// </summary>
  public DataAccessDeniedException(string path) : base(MessageFor(path)) => DeniedPath = path;
}
