/*
 * Builds the tool list an MCP client is shown and routes a named tool call to the matching
 * LogReader query. Definitions assembles each tool from Tool, Properties and the Text, Number and
 * Bool schema helpers. Call reads loosely typed arguments through Str, Double, Int and Long, which
 * turn absent, empty or malformed values into null or 0 instead of failing. Call itself throws
 * ArgumentException for a missing session number or path and for an unknown tool name. No state is
 * kept between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaveNex.Mcp;

/// <summary>The MCP protocol itself: the tools this server offers and how they are called.</summary>
public static class Tools
{
    /// <summary>The tools as the server tells them to the assistant. The names and descriptions are
    /// its prompts: it is the text an assistant decides which tool to use by.</summary>
    public static JsonArray Definitions()
    {
        // The required lists arrive as collection expressions for the params array, so an empty []
        // yields an empty "required" array in the schema.
        return new JsonArray
        {
            Tool("agent_sessions", "AI agent sessions QuaveNexAI recorded on this PC, most recent first: agent, start and end, folder, and how many files were changed, created and deleted (files in .git, bin, obj and other skipped folders are counted apart).",
                Properties(("hours", Number("How far back to look, in hours (default 24).")), ("agent", Text("Only sessions of this agent, e.g. \"Claude Code\" or \"Codex\" (part of the name is enough).")), ("limit", Number("Most sessions to return (default 20, at most 200)."))), []),

            Tool("session_files", "The files one agent session touched, in the order it first touched them: what happened to each (Created, Changed, Deleted, Temporary), its rename, first and last change, and the programs that made the changes. No file contents.",
                Properties(("session", Number("The session number, from agent_sessions.")), ("include_skipped_folders", Bool("Also list files in .git, bin, obj and other skipped folders (default false)."))), ["session"]),

            Tool("recent_changes", "The latest file changes QuaveNexAI logged, newest first: time, change (Created, Modified, Deleted, Renamed), path, the program that made it and the AI agent behind it, if any.",
                Properties(("folder", Text("Only changes in this folder and below (a full path).")), ("hours", Number("How far back to look, in hours (default 24).")), ("agent", Text("Only changes by this agent (part of the name is enough).")), ("limit", Number("Most changes to return (default 50, at most 200)."))), []),

            Tool("file_history", "Every logged change to one file (including renames to or from it), newest first, with the program and agent.",
                Properties(("path", Text("The file's full path.")), ("limit", Number("Most changes to return (default 50, at most 200)."))), ["path"])
        };
    }

    /// <summary>Runs one tool.</summary>
    public static JsonObject Call(LogReader reader, string name, JsonObject arguments)
    {
        // Defaults named in the descriptions are not applied here: a missing hours or limit
        // reaches the reader as 0. include_skipped_folders is true only for a real JSON boolean
        // true, so a string "true" gives false.
        return name switch
        {
            "agent_sessions" => reader.AgentSessions(Double(arguments, "hours"), Str(arguments, "agent"), Int(arguments, "limit")),
            "session_files" => reader.SessionFiles(Long(arguments, "session") ?? throw new ArgumentException("session_files needs a session number."), includeSkipped: arguments["include_skipped_folders"] is JsonValue flag && flag.TryGetValue(out bool include) && include),
            "recent_changes" => reader.RecentChanges(Str(arguments, "folder"), Double(arguments, "hours"), Str(arguments, "agent"), Int(arguments, "limit")),
            "file_history" => reader.FileHistory(Str(arguments, "path") ?? throw new ArgumentException("file_history needs a path."), Int(arguments, "limit")),
            _ => throw new ArgumentException("There is no tool called " + name + ".")
        };
    }

    // ----------------------------------------------------------------------- the JSON of the schemas

    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required)
    {
        return new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new JsonArray(required.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray())
            },
            // Everything here only reads the log: an assistant may call it without asking first.
            ["annotations"] = new JsonObject { ["readOnlyHint"] = true, ["openWorldHint"] = false }
        };
    }

    private static JsonObject Properties(params (string Name, JsonObject Schema)[] properties)
    {
        JsonObject result = new();
        // The indexer replaces an existing key, so a repeated property name keeps the last schema
        // instead of throwing.
        foreach ((string property, JsonObject schema) in properties)
        {
            result[property] = schema;
        }
        return result;
    }

    /// <summary>
    /// Number advertises "number" rather than "integer", so a client may send fractions, which Int
    /// and Long truncate.
    /// </summary>
    private static JsonObject Text(string description) => new() { ["type"] = "string", ["description"] = description };

    private static JsonObject Number(string description) => new() { ["type"] = "number", ["description"] = description };

    private static JsonObject Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };

    // ------------------------------------------------------------------- the arguments of a call

    private static string? Str(JsonObject arguments, string name)
    {
        // Non-string values such as a number, and whitespace-only text, count as absent and give
        // null. Otherwise the trimmed text is returned, so "  Codex " becomes "Codex".
        return arguments[name] is JsonValue value && value.TryGetValue(out string? text) && text.Trim().Length > 0 ? text.Trim() : null;
    }

    private static double Double(JsonObject arguments, string name)
    {
        // A JSON number is taken directly, and a string such as "12" is parsed with the current
        // culture. Anything else, or a missing key, gives 0.
        return arguments[name] is JsonValue value && (value.TryGetValue(out double number) || double.TryParse(value.ToString(), out number)) ? number : 0;
    }

    private static int Int(JsonObject arguments, string name)
    {
        // Clamping before the cast turns negatives into 0 and caps large values at int.MaxValue.
        // Fractions truncate, so 7.9 gives 7.
        return (int)Math.Clamp(Double(arguments, name), 0, int.MaxValue);
    }

    private static long? Long(JsonObject arguments, string name)
    {
        double number = Double(arguments, name);
        // Zero, negative or missing values give null, which Call turns into the "needs a session
        // number" error. A value of 3.7 becomes session 3.
        return number > 0 ? (long)number : null;
    }
}
