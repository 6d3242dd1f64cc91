using QuaveNex.Data;
using QuaveNex.Services;

namespace QuaveNex.Snapshots;

/// <summary>
/// Ties the ledger, the store, the capturer and the planner together,
/// so deciding what an undo would do doesn't itself change anything.
/// </summary>
public sealed class UndoService
{
    private readonly DatabaseManager _db;
    private readonly SnapshotStore _store;
    private readonly SnapshotCapturer? _capturer;

    public UndoService(DatabaseManager db, SnapshotStore store, SnapshotCapturer? capturer)
    {
        _db = db;
        _store = store;
        _capturer = capturer;
    }

    /// <summary>Plans what undoing an agent session would do to the files.</summary>
    public UndoPlan Plan(long sessionId)
    {
        // Pending captures are written first, so the plan sees every change the agent made.
        _capturer?.Flush();
        return new UndoPlanner(_db, _store).Plan(sessionId);
    }

    /// <summary>Reads one of the agent's versions, or null if it's gone.</summary>
    public byte[]? ReadCopy(string path, string hash)
    {
        // A copy is read only if the hash is well formed and this path has a version with that
        // hash on record.
        if (!SnapshotStore.IsValidHash(hash) || !_db.HasFileVersion(path, hash)) return null;
        try { return _store.Read(hash); }
        catch (SnapshotCorruptException) { return null; }
    }
}
