using System.Runtime.CompilerServices;
using QuaveNex.Data;
using QuaveNex.Models;

// The tests share one database, as the programs do, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaveNex.Tests;

/// <summary>
/// Points every test at its own data folder through QUAVENEX_DATA_DIR, as a second instance with
/// its own log is started, before anything opens the database.
/// </summary>
internal static class TestDatabase
{
    public static DatabaseManager Db => DatabaseManager.Instance;

    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryOverrideVariable, NewFolder());
        // What an undo removes goes to the Trash under here, not the user's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        DatabaseManager.Instance.Initialize();
    }

    /// <summary>A folder path of its own, so a test's rows never mix with another's.</summary>
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "quavenex-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Waits for something the background threads do; false when it didn't happen in time.</summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMilliseconds = 15_000)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (waited.ElapsedMilliseconds > timeoutMilliseconds) return false;
            Thread.Sleep(50);
        }

        return true;
    }

    /// <summary>A logged change of one file, as the monitor hands it to the log.</summary>
    public static FileEventRecord Change(string path, FileChangeType type, DateTime utc, string? process = null) => new()
    {
        FileName = Path.GetFileName(path),
        FullPath = path,
        Directory = Path.GetDirectoryName(path)!,
        Extension = Path.GetExtension(path),
        ChangeType = type,
        DetectedUtc = utc,
        ProcessId = process is null ? null : 1234,
        ProcessName = process,
    };
}
