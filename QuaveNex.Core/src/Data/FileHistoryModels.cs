using QuaveNex.Models;

namespace QuaveNex.Data;

/// <summary>
/// A single version of a file in its history, with where the change was seen, its change type,
/// the process it was attributed to and the agent that made it.
/// </summary>
public sealed record FileHistoryEntry(
    FileVersion Version,
    string Source,
    string ChangeType,
    string ProcessName,
    string AgentName);

/// <summary>
/// One AI agent session with its time range, change counts, folder and note. AlertedUtc and UndoneUtc
/// are null until the session has been alerted or undone. InSkippedFolders counts the session's rows in
/// skipped folders, whose names SkippedFolderNames lists.
/// </summary>
public sealed record AgentSessionSummary(
    long Id,
    string Agent,
    bool EditorAmbiguous,
    DateTime FirstUtc,
    DateTime LastUtc,
    int Changed,
    int Created,
    int Deleted,
    int Temporary,
    int Rows,
    string Folder,
    string Note,
    DateTime? AlertedUtc,
    DateTime? UndoneUtc = null,
    int InSkippedFolders = 0,
    IReadOnlyList<string>? SkippedFolderNames = null);

/// <summary>
/// One detected change event: the path, its previous path, the kind of change and when it was detected.
/// </summary>
public sealed record SessionEventRow(
    long Id,
    string FullPath,
    string OldPath,
    FileChangeType ChangeType,
    DateTime DetectedUtc);

/// <summary>
/// A later change to the same path, with when it was detected, its kind, and the agent and process
/// it was attributed to.
/// </summary>
public sealed record LaterChange(
    DateTime DetectedUtc,
    FileChangeType ChangeType,
    string AgentName,
    string ProcessName);
