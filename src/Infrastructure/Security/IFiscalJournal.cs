namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// An independent shadow copy of the fiscal-critical files, so that a change to the live files can be detected.
/// </summary>
public interface IFiscalJournal
{
    /// <summary>The journal file, or null when the data root cannot be determined.</summary>
    string? FilePath { get; }

    /// <summary>Reads the journal.</summary>
    FiscalJournalRead Read();

    /// <summary>Writes a full snapshot.</summary>
    void Write(FiscalJournalSnapshot snapshot);
}
