namespace QuaveNex.Hooks;

/// <summary>
/// An AI coding agent whose tool calls can be registered as trace sessions: it runs the command, QuaveNex
/// traces what it did, and the session's changes sort themselves under that tool call in the interface.
/// </summary>
public enum HookAgent
{
    /// <summary>
    /// Anthropic's Claude Code CLI.
    /// </summary>
    ClaudeCode,

    /// <summary>
    /// OpenAI's Codex CLI.
    /// </summary>
    Codex,
}
