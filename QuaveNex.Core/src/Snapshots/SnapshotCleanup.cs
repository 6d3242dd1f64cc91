using QuaveNex.Data;

namespace QuaveNex.Snapshots;

/// <summary>The counters a cleanup pass produced.</summary>
public sealed record SnapshotCleanupResult(
    int VersionsRemoved, int CopiesRemoved, int CopiesEvicted,
    int StraysRemoved, long BytesFreed, long StoreBytes);

/// <summary>
/// The retention pass — daily, best-effort, run by the service's cleanup loop: versions past
/// KeepDays age out, then the store is held under MaxStoreBytes by dropping copies of files the
/// user has since deleted (let go first, oldest version first) and then the oldest copies of
/// still-existing files. Content no version row references is garbage-collected. A completed
/// pass writes snapshot_cleanup_utc so settings can show when retention last ran.
///
/// The bar: between passes the folders grow undisturbed; KeepDays (7) and MaxStoreBytes (2 GB)
/// are enforced no more than a day behind their policy dates.
/// </summary>
public static class SnapshotCleanup
{
    /// <summary>
    /// One day matches the summary's bar that KeepDays and MaxStoreBytes lag their policy dates by
    /// at most a day.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>Files in the objects folder younger than this may be another process's
    /// unfinished write, and are left alone.</summary>
    public static readonly TimeSpan StrayAge = TimeSpan.FromHours(1);

    /// <summary>
    /// A null last run means retention has never completed, so the pass is due at once.
    /// </summary>
    public static bool IsDue(DateTime? lastUtc, DateTime nowUtc)
        => lastUtc == null || nowUtc - lastUtc.Value >= Interval;

    public static SnapshotCleanupResult Run(
        DatabaseManager db, SnapshotStore store, SnapshotPolicy policy, DateTime nowUtc)
    {
        // 1. Age — a version older than KeepDays is a past the user has stopped using.
        int versionsRemoved = db.DeleteFileVersionsBefore(nowUtc - TimeSpan.FromDays(policy.KeepDays));

        // 2. Garbage — copies nothing references any more go unconditionally.
        long bytesFreed = 0;
        // This runs after the age step, so content whose last version just aged out is freed in
        // the same pass.
        var garbage = db.GetUnreferencedSnapshotObjects();
        foreach (var (hash, bytes) in garbage)
        {
            store.Delete(hash);
            bytesFreed += bytes;
        }
        // Rows go only after every file delete has run; if a delete throws first, the rows stay
        // and a later pass collects them again.
        db.DeleteSnapshotObjectRows(garbage.Select(o => o.Hash));

        // 3. Pressure — over the cap, let go of what the user has already let go of first.
        int copiesEvicted = 0;
        var storeBytes = db.GetSnapshotStoreBytes();
        if (storeBytes > policy.MaxStoreBytes)
        {
            // Candidates arrive in the order retention frees them: deleted files first, then the
            // oldest copies of files that still exist.
            foreach (var (hash, bytes) in db.GetEvictionCandidates())
            {
                // The check comes first, so eviction stops once the store is at or under the cap
                // and never empties it further.
                if (storeBytes <= policy.MaxStoreBytes) break;
                db.EvictSnapshotObject(hash);
                store.Delete(hash);
                storeBytes -= bytes;
                bytesFreed += bytes;
                copiesEvicted++;
            }
        }

        // 4. Strays — a copy written to a temp file that a crash (or a full disk) kept from
        //    being renamed is on no table; only file-side garbage collection finds it. A stray
        //    still younger than StrayAge may be another process's unfinished write.
        int straysRemoved = RemoveStrays(db, store, nowUtc);

        // This is written only when no earlier step threw, so settings report a pass that
        // completed.
        db.SetLastSnapshotCleanupUtc(nowUtc);
        return new SnapshotCleanupResult(
            versionsRemoved, garbage.Count, copiesEvicted, straysRemoved,
            bytesFreed, storeBytes);
    }

    private static int RemoveStrays(DatabaseManager db, SnapshotStore store, DateTime nowUtc)
    {
        if (!Directory.Exists(store.ObjectsDirectory)) return 0;

        var known = db.GetSnapshotObjectHashes();
        int removed = 0;
        foreach (var file in Directory.EnumerateFiles(store.ObjectsDirectory, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file);
            // A main file whose object the table knows is of the store; anything else is a stray.
            if (name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                && SnapshotStore.IsValidHash(name[..^3])
                && known.Contains(name[..^3])) continue;

            try
            {
                // For example, a temp file last written 40 minutes ago is kept, and one written 2
                // hours ago is deleted.
                if (nowUtc - File.GetLastWriteTimeUtc(file) < StrayAge) continue;
                File.Delete(file);
                removed++;
            }
            catch (IOException) { } // transiently held — a later pass's problem
        }
        return removed;
    }
}
