namespace QuaveNex.Models;

/// <summary>
/// One process-name-to-agent mapping.
/// </summary>
public class AgentRule
{
    /// <summary>
    /// Database key; 0 before the row is saved.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Stable identity for a built-in rule, so an idempotent re-seed can tell "this built-in
    /// is already here" apart from a user rule that merely shares the same image name.
    /// </summary>
    public string? RuleKey { get; set; }

    /// <summary>The agent's friendly name, e.g. "Claude Code".</summary>
    public string Agent { get; set; } = string.Empty;

    /// <summary>
    /// Exact process/image file name to match, case-insensitively. Null means this rule matches
    /// on <see cref="CommandLineContains"/> alone.
    /// </summary>
    public string? Image { get; set; }

    /// <summary>
    /// Case-insensitive substring that, if present anywhere in the process's full command line,
    /// also satisfies the match. Needed for wrapper processes, such as an agent run through a
    /// script host.
    /// </summary>
    public string? CommandLineContains { get; set; }

    /// <summary>
    /// New rules start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Marks an image that alone cannot identify the responsible program.
    /// </summary>
    public bool EditorAmbiguous { get; set; }

    /// <summary>
    /// True for built-in seeded rows; false for user-added rules.
    /// </summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Ordering position among rules.
    /// </summary>
    public int SortOrder { get; set; }
}
