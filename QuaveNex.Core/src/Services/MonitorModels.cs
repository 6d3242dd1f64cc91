using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>A watched folder the monitor could not start watching, and why; travels in the service's status.</summary>
public sealed record FolderStartFailure(string Path, string ExceptionType, string Message);

/// <summary>A watched folder went away (a drive unplugged) or came back.</summary>
public sealed record FolderAvailabilityChange(string Path, bool Available);

/// <summary>
/// One raw change the monitor saw, handed to the snapshot capturer. <see cref="Utc"/> is the same
/// instant as the logged event's DetectedUtc, so the undo planner can match versions to events.
/// </summary>
public sealed record FileTouch(string FullPath, string? OldPath, FileChangeType ChangeType, DateTime Utc);
