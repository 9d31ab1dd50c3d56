namespace TelvoBex.Infrastructure.Security;

/// <summary>State of a data file.</summary>
public enum DataFileState
{
    /// <summary>The file does not exist.</summary>
    Missing,
    /// <summary>The file can be used.</summary>
    Usable,
    /// <summary>Access to the file is denied.</summary>
    Denied
}
