using Microsoft.Data.Sqlite;

namespace QuaveNex.Data;

/// <summary>
/// Keeps one connection open and asks SQLite whether any other connection has committed since
/// the last poll, so a screen reloads only when something changed. A poll can throw
/// SqliteException; the caller then disposes this watcher and makes a new one.
/// </summary>
public sealed class DatabaseChangeWatcher : IDisposable
{
    private readonly SqliteConnection _connection;
    private long? _lastVersion;

    internal DatabaseChangeWatcher(SqliteConnection connection) => _connection = connection;

    /// <summary>True at the first poll, and whenever another connection committed since the last one.</summary>
    public bool HasChanged()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "PRAGMA data_version;";
        var version = Convert.ToInt64(cmd.ExecuteScalar());
        var changed = version != _lastVersion;
        _lastVersion = version;
        return changed;
    }

    public void Dispose() => _connection.Dispose();
}
