using System;
using System.IO;

namespace QuaveNex.Models;

/// <summary>
/// One recorded file change with its process and agent attribution.
/// </summary>
public class FileEventRecord
{
    public long Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string Directory { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    /// <summary>
    /// Null when size was not available.
    /// </summary>
    public long? SizeBytes { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public string? Author { get; set; }
    /// <summary>
    /// Set for renames; null otherwise.
    /// </summary>
    public string? OldPath { get; set; }
    /// <summary>
    /// Links to another event row, or null when none.
    /// </summary>
    public long? RelatedEventId { get; set; }
    public FileChangeType ChangeType { get; set; }
    public DateTime DetectedUtc { get; set; }
    public bool HasComment { get; set; }
    public string? CommentPreview { get; set; }
    /// <summary>
    /// Null when no process was attributed to the change.
    /// </summary>
    public int? ProcessId { get; set; }
    public string? ProcessName { get; set; }
    public string? ProcessChain { get; set; }

    /// <summary>
    /// The AI coding agent the blamed process belongs to (e.g. "Claude Code"), null for
    /// any non-agent change. Resolved against the editable <c>AgentRule</c> table.
    /// </summary>
    public string? AgentName { get; set; }

    /// <summary>
    /// True means more than one enabled catalogue rule matches the process image, so the
    /// responsible program cannot be identified from the image name alone.
    /// </summary>
    public bool EditorAmbiguous { get; set; }

    /// <summary>
    /// The agent session an agent-attributed change was recorded under, or null for any other change.
    /// </summary>
    public long? AgentSessionId { get; set; }
}
