using Microsoft.Data.Sqlite;
using QuaveNex.Attribution;
using QuaveNex.Models;

namespace QuaveNex.Data;

/// <summary>
/// Where the database lives, opening it, and its schema. Every program finds the one shared
/// database through <see cref="Instance"/>.
/// </summary>
public sealed partial class DatabaseManager
{
    private static readonly Lazy<DatabaseManager> LazyInstance = new(Create);

    /// <summary>
    /// The database of this machine, opened on first use: the folder named by QUAVENEX_DATA_DIR
    /// when it is set (a test or a second instance with its own log), else the shared folder.
    /// </summary>
    public static DatabaseManager Instance => LazyInstance.Value;

    /// <summary>Shows a database failure to the person; the app sets a message box, a service leaves it unset.</summary>
    public static Action<string>? DatabaseErrorReporter { get; set; }

    /// <summary>A quiet spell longer than this ends an agent session; the next change opens a new one.</summary>
    public static readonly TimeSpan SessionQuietGap = TimeSpan.FromMinutes(20);

    /// <summary>
    /// The agents recognised out of the box, seeded in this order. QuaveNex's own rule labels the
    /// app's own writes (an undo putting files back), so they are never taken for an agent's. It
    /// matches by command line, as under Mono the app's process is the runtime, not QuaveNexAI.exe.
    /// </summary>
    private static readonly AgentRule[] BuiltInAgentRules =
    [
        new() { RuleKey = OwnRuleKey, Agent = OwnAgentName, CommandLineContains = "QuaveNexAI.exe" },
        new() { RuleKey = "claude-code", Agent = "Claude Code", Image = "claude.exe" },
        new() { RuleKey = "claude-code-npm", Agent = "Claude Code", CommandLineContains = "@anthropic-ai/claude-code" },
        new() { RuleKey = "codex", Agent = "OpenAI Codex", Image = "codex.exe" },
        new() { RuleKey = "codex-npm", Agent = "OpenAI Codex", CommandLineContains = "@openai/codex" },
    ];

    public string DatabasePath { get; }

    /// <summary>What happened while finding the database (a move, a fallback), or null.</summary>
    public string? LocationNote { get; }

    private DatabaseManager(string databasePath, string? locationNote)
    {
        DatabasePath = databasePath;
        LocationNote = locationNote;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = true }.ToString();
    }

    private static DatabaseManager Create()
    {
        // An empty variable counts as unset, as in the MCP server's own lookup.
        var overridden = Environment.GetEnvironmentVariable(DataDirectoryOverrideVariable);
        if (!string.IsNullOrEmpty(overridden))
        {
            Directory.CreateDirectory(overridden);
            return new DatabaseManager(Path.Combine(overridden, DatabaseFileName), null);
        }

        // DoNotVerify: a folder not made yet still has its name, and ResolveDatabaseLocation makes it.
        var location = ResolveDatabaseLocation(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), OwnAgentName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), OwnAgentName));
        return new DatabaseManager(location.DatabasePath, location.Note);
    }

    /// <summary>
    /// Creates the tables, or brings an older file up to date. Safe to run at every start, by
    /// every program.
    /// </summary>
    public void Initialize()
    {
        using var conn = OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
CREATE TABLE IF NOT EXISTS FileEvents (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FileName TEXT NOT NULL,
    FullPath TEXT NOT NULL,
    Directory TEXT NOT NULL,
    Extension TEXT,
    SizeBytes INTEGER,
    CreatedUtc TEXT,
    LastModifiedUtc TEXT,
    Author TEXT,
    OldPath TEXT,
    RelatedEventId INTEGER,
    ChangeType TEXT NOT NULL,
    DetectedUtc TEXT NOT NULL,
    ProcessId INTEGER,
    ProcessName TEXT,
    ProcessChain TEXT,
    AgentName TEXT,
    EditorAmbiguous INTEGER,
    AgentSessionId INTEGER
);

CREATE TABLE IF NOT EXISTS Settings (
    Key TEXT PRIMARY KEY,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS MonitoredFolders (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Path TEXT NOT NULL UNIQUE,
    IsEnabled INTEGER NOT NULL DEFAULT 1,
    IncludeSubfolders INTEGER NOT NULL DEFAULT 1,
    SendAlerts INTEGER NOT NULL DEFAULT 1,
    IsSystemAutoAdded INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS IX_FileEvents_DetectedUtc ON FileEvents(DetectedUtc);
CREATE INDEX IF NOT EXISTS IX_FileEvents_FullPath ON FileEvents(FullPath);
CREATE INDEX IF NOT EXISTS IX_FileEvents_AgentSessionId ON FileEvents(AgentSessionId);
CREATE INDEX IF NOT EXISTS IX_FileEvents_RelatedEventId ON FileEvents(RelatedEventId);
""";
            cmd.ExecuteNonQuery();
        }

        EnsureAgentTables(conn);
        EnsureAgentSessionColumns(conn);
        EnsureSnapshotSchema(conn);
        EnsureUndoSchema(conn);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
-- One row per undo (of a session, of one file's version, or of an earlier undo).
CREATE TABLE IF NOT EXISTS UndoRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AgentSessionId INTEGER,
    UndoesRunId INTEGER,
    ReversedByRunId INTEGER,
    StartedUtc TEXT NOT NULL,
    FinishedUtc TEXT,
    User TEXT NOT NULL,
    Done INTEGER NOT NULL DEFAULT 0,
    Skipped INTEGER NOT NULL DEFAULT 0,
    Failed INTEGER NOT NULL DEFAULT 0
);

-- Each file an undo acted on, with its state before and after, so the undo can be undone.
CREATE TABLE IF NOT EXISTS UndoRunFiles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RunId INTEGER NOT NULL,
    Path TEXT NOT NULL,
    Action TEXT NOT NULL,
    Outcome TEXT NOT NULL,
    Detail TEXT NOT NULL,
    MovedFrom TEXT,
    Before TEXT,
    After TEXT
);

-- Bursts: a program changing an unusual number of files in one folder at once.
CREATE TABLE IF NOT EXISTS Bursts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Folder TEXT NOT NULL,
    StartUtc TEXT NOT NULL,
    EndUtc TEXT NOT NULL,
    ProcessName TEXT,
    AgentName TEXT,
    AgentSessionId INTEGER,
    Deleted INTEGER NOT NULL,
    Renamed INTEGER NOT NULL,
    Changed INTEGER NOT NULL,
    AlertedUtc TEXT
);

CREATE INDEX IF NOT EXISTS IX_UndoRuns_AgentSessionId ON UndoRuns(AgentSessionId);
CREATE INDEX IF NOT EXISTS IX_UndoRunFiles_RunId ON UndoRunFiles(RunId);
""";
            cmd.ExecuteNonQuery();
        }

        SeedBuiltInAgentRules(conn);
        SplitAgentSessionsOnce(conn);
    }

    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // The service and the app write the same file; a writer waits for the other instead of
        // failing at once.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA busy_timeout = {BusyTimeoutMilliseconds};";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>Adds a column that an older database file lacks; table and column names are the code's own.</summary>
    private static void EnsureColumnExists(SqliteConnection conn, string table, string column, string typeSql)
    {
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column;";
        check.Parameters.AddWithValue("$table", table);
        check.Parameters.AddWithValue("$column", column);
        if (Convert.ToInt64(check.ExecuteScalar()) > 0)
        {
            return;
        }

        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeSql};";
        alter.ExecuteNonQuery();
    }

    private static void ReportDatabaseError(string message) => DatabaseErrorReporter?.Invoke(message);

    /// <summary>A watcher that tells a screen when another connection has changed the database.</summary>
    public DatabaseChangeWatcher CreateChangeWatcher() => new(OpenConnection());

    public readonly partial struct AttributionUpdate
    {
        private readonly long _fileEventId;
        private readonly DateTime _detectedUtc;
        private readonly FileAttribution _attribution;

        public AttributionUpdate(long fileEventId, DateTime detectedUtc, FileAttribution attribution)
        {
            _fileEventId = fileEventId;
            _detectedUtc = detectedUtc;
            _attribution = attribution;
        }

        public long FileEventId => _fileEventId;
        public DateTime DetectedUtc => _detectedUtc;
        public FileAttribution Attribution => _attribution;

        public override int GetHashCode() => (_fileEventId, _detectedUtc, _attribution).GetHashCode();
    }
}
