using System.Text.Json.Nodes;

namespace QuaveNex.Hooks;

/// <summary>
/// Adds the pre-edit hook to an agent's own settings, so the agent runs the hook command before
/// each edit: Claude Code's settings.json under .claude, Codex's hooks.json under .codex, both in
/// the user's home. Both take a PreToolUse group whose handler is the hook's command line.
/// </summary>
public sealed class AgentHookInstaller
{
    private const string ProgramName = "QuaveNexHook";
    private readonly string _home;
    private readonly string _programFolder;

    /// <param name="userProfile">The home the agents keep their settings in; null for this user's.</param>
    /// <param name="programFolder">Where the hook program is installed; null for beside this program.</param>
    public AgentHookInstaller(string? userProfile = null, string? programFolder = null)
    {
        _home = userProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        _programFolder = programFolder ?? AppContext.BaseDirectory;
    }

    /// <summary>The hook program the command line runs.</summary>
    public string HookProgram => HookConfigFile.Program(_programFolder, ProgramName);

    public bool HookProgramExists => File.Exists(HookProgram);

    public string ConfigPath(HookAgent agent) => agent == HookAgent.Codex
        ? Path.Combine(_home, ".codex", "hooks.json")
        : Path.Combine(_home, ".claude", "settings.json");

    public bool IsInstalled(HookAgent agent) =>
        File.Exists(ConfigPath(agent)) && Groups(HookConfigFile.Read(ConfigPath(agent)), agent, create: false) is { } groups
        && groups.OfType<JsonObject>().Any(IsOurs);

    public void Install(HookAgent agent)
    {
        var path = ConfigPath(agent);
        var root = HookConfigFile.Read(path);
        var groups = Groups(root, agent, create: true)!;
        if (groups.OfType<JsonObject>().Any(IsOurs))
            return;

        groups.Add(new JsonObject
        {
            // The tools that edit files: Claude Code's writers, Codex's patch.
            ["matcher"] = agent == HookAgent.Codex ? "apply_patch" : "Write|Edit|MultiEdit|NotebookEdit",
            ["hooks"] = new JsonArray(new JsonObject
            {
                ["type"] = "command",
                ["command"] = $"\"{HookProgram}\" --agent {HookInput.Argument(agent)}",
            }),
        });
        HookConfigFile.Write(path, root);
    }

    /// <summary>Takes out this hook's group and leaves every other entry as it was.</summary>
    public void Remove(HookAgent agent)
    {
        var path = ConfigPath(agent);
        if (!File.Exists(path))
            return;
        var root = HookConfigFile.Read(path);
        if (Groups(root, agent, create: false) is not { } groups || !groups.OfType<JsonObject>().Any(IsOurs))
            return;

        foreach (var ours in groups.OfType<JsonObject>().Where(IsOurs).ToList())
            groups.Remove(ours);
        var hooks = (JsonObject)root["hooks"]!;
        if (groups.Count == 0)
            hooks.Remove("PreToolUse");
        if (hooks.Count == 0)
            root.Remove("hooks");
        HookConfigFile.Write(path, root);
    }

    private static JsonArray? Groups(JsonObject root, HookAgent agent, bool create)
    {
        if (!create && root["hooks"] is not JsonObject)
            return null;
        var hooks = HookConfigFile.Section(root, "hooks", agent.ToString());
        if (!create && hooks["PreToolUse"] is not JsonArray)
            return null;
        hooks["PreToolUse"] ??= new JsonArray();
        return hooks["PreToolUse"] as JsonArray;
    }

    /// <summary>A group is this hook's when one of its commands runs the hook program.</summary>
    private static bool IsOurs(JsonObject group) =>
        group["hooks"] is JsonArray handlers && handlers.OfType<JsonObject>().Any(h =>
            h["command"] is JsonValue command && command.TryGetValue(out string? text) && text.Contains(ProgramName, StringComparison.Ordinal));
}
