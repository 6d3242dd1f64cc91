// Stand-in for the Pro licence key check. The real check can't be had here, so this one
// verifies nothing: it accepts no key and stores none. With no licence, Trial's 30-day window
// decides what runs, as it does on any machine without a key.
using QuaveNex.Data;

namespace QuaveNex.Services;

public static class License
{
    /// <summary>The licence in force on this machine: never one here.</summary>
    public static LicenseInfo? Current(DatabaseManager db) => null;

    /// <summary>Checks and keeps a pasted key; every key is refused with the reason shown beside it.</summary>
    public static (LicenseInfo? license, string? reason) Save(DatabaseManager db, string key) =>
        string.IsNullOrWhiteSpace(key)
            ? (null, "Paste your key first.")
            : (null, "This key can't be checked on this PC.");

    /// <summary>Forgets the stored key; none is ever stored here.</summary>
    public static void Remove(DatabaseManager db)
    {
    }
}
