using System.IO;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Raised when this account is barred from a data file or folder, as opposed to the file being absent.
/// </summary>
public sealed partial class DataAccessDeniedException : IOException
{
  /// <summary>
  /// The path that was refused, kept so callers can report exactly which folder or file to repair.
  /// </summary>
  public string DeniedPath { get; }

  /// <summary>
  /// The message tells the operator the data was not deleted, only made unreachable.
  /// </summary>
  public static string MessageFor(string path)
    => "Arka nuk ka leje te " + path + ". Të dhënat nuk janë fshirë. Rikthejeni lejen e dosjes ose riinstaloni të njëjtin version.";
}
