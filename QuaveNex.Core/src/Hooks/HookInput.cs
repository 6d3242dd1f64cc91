using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaveNex.Hooks;

/// <summary>
/// What an agent's pre-edit hook is told: which agent it runs for, and which files the tool call
/// on standard input is about to change.
/// </summary>
public static class HookInput
{
    /// <summary>The word the installer writes after --agent; null for anything else.</summary>
    public static HookAgent? ParseArgument(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "claude-code" => HookAgent.ClaudeCode,
        "codex" => HookAgent.Codex,
        _ => null,
    };

    /// <summary>The word for the hook's command line, the other way round from <see cref="ParseArgument"/>.</summary>
    public static string Argument(HookAgent agent) => agent == HookAgent.Codex ? "codex" : "claude-code";

    /// <summary>The agent's name wherever it is shown or stored, as "hook last ran" is.</summary>
    public static string AgentName(HookAgent agent) => agent == HookAgent.Codex ? "Codex" : "Claude Code";

    /// <summary>
    /// The full paths of the files the tool call will change: Claude Code names its file in
    /// tool_input.file_path (notebook_path for a notebook); a Codex apply_patch names its files in
    /// the patch's Update, Delete and Move-to lines, relative to the call's cwd. A new file has
    /// nothing to copy yet. An envelope that can't be read names nothing.
    /// </summary>
    public static IReadOnlyList<string> PathsToCopy(string envelope, HookAgent agent)
    {
        JsonNode? call;
        try
        {
            call = JsonNode.Parse(envelope);
        }
        catch (JsonException)
        {
            return [];
        }

        var cwd = Text(call?["cwd"]) ?? Environment.CurrentDirectory;
        var input = call?["tool_input"];
        var named = new List<string>();
        if (agent == HookAgent.ClaudeCode)
        {
            named.AddRange(new[] { Text(input?["file_path"]), Text(input?["notebook_path"]) }.OfType<string>());
        }
        else
        {
            // The patch is the command's text, or the last word of a command given as words.
            var patch = Text(input?["command"]) ?? Text(input?["input"]) ?? Text(input?["patch"]) ?? Text(input)
                ?? (input?["command"] as JsonArray)?.Select(Text).LastOrDefault();
            foreach (var line in (patch ?? "").Split('\n'))
            {
                foreach (var header in new[] { "*** Update File: ", "*** Delete File: ", "*** Move to: " })
                {
                    if (line.StartsWith(header, StringComparison.Ordinal))
                        named.Add(line[header.Length..].Trim());
                }
            }
        }

        return named.Where(p => p.Length > 0)
            .Select(p => Path.GetFullPath(Path.Combine(cwd, p)))
            .Distinct()
            .ToList();
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}
