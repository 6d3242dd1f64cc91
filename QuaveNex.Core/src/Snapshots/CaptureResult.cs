using System;

namespace QuaveNex.Snapshots;

/// <summary>What was managed to read of a file being examined.</summary>
/// <param name="Outcome">Whether the copy was taken or was not possible.</param>
/// <param name="Hash">The content's address when <paramref name="Outcome"/> is stored.</param>
/// <param name="SizeBytes">The file's size when it could be read.</param>
/// <param name="ModifiedUtc">The file's last write time when it could be read.</param>
/// <param name="StoredBytes">The size actually on disk for the content.</param>
/// <param name="NewObject">Whether the capture added a stored copy.</param>
public sealed record CaptureResult(CaptureOutcome Outcome, string? Hash, long SizeBytes,
    DateTime? ModifiedUtc, long StoredBytes, bool NewObject);
