using System.IO;

namespace QuaveNex.Snapshots;

/// <summary>The stored copy can't be put back faithfully — it's gone, damaged, or its content
/// no longer matches its name.</summary>
public sealed class SnapshotCorruptException : IOException
{
    /// <summary>Creates the exception.</summary>
    public SnapshotCorruptException(string hash, string reason) : base($"The stored copy {hash} can't be used: {reason}.")
    {
        // The address is kept as given, so a caller can match it against the journal entry that
        // named it.
        Hash = hash;
    }

    /// <summary>The copy's address.</summary>
    public string Hash { get; }
}
