using System.Text.Json.Nodes;

namespace QuaveNex.Hooks;

/// <summary>
/// Adds QuaveNexAI's MCP server to Claude Desktop (an mcpServers entry in its config, under the
/// user's application data), so Claude can answer "what did the agent change?" from the log. For
/// any other MCP client, <see cref="SetupText"/> gives the lines to paste.
/// </summary>
public sealed class McpInstaller
{
    private const string ProgramName = "QuaveNexMcp";
    private const string ServerName = "quavenex";
    private readonly string _applicationData;
    private readonly string _programFolder;

    /// <param name="applicationData">The folder Claude Desktop keeps its config under; null for this user's.</param>
    /// <param name="programFolder">Where the MCP server program is installed; null for beside this program.</param>
    public McpInstaller(string? applicationData = null, string? programFolder = null)
    {
        _applicationData = applicationData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        _programFolder = programFolder ?? AppContext.BaseDirectory;
    }

    public string ConfigPath => Path.Combine(_applicationData, "Claude", "claude_desktop_config.json");

    public bool ClaudeDesktopFound => Directory.Exists(Path.GetDirectoryName(ConfigPath));

    public string ServerProgram => HookConfigFile.Program(_programFolder, ProgramName);

    public bool ServerProgramExists => File.Exists(ServerProgram);

    public bool IsInstalled() =>
        File.Exists(ConfigPath) && HookConfigFile.Read(ConfigPath)["mcpServers"] is JsonObject servers && servers.ContainsKey(ServerName);

    public void Install()
    {
        var root = HookConfigFile.Read(ConfigPath);
        var servers = HookConfigFile.Section(root, "mcpServers", ConfigPath);
        if (servers.ContainsKey(ServerName))
            return;
        servers[ServerName] = new JsonObject { ["command"] = ServerProgram, ["args"] = new JsonArray() };
        HookConfigFile.Write(ConfigPath, root);
    }

    /// <summary>Takes out this server's entry and leaves every other entry as it was.</summary>
    public void Remove()
    {
        if (!IsInstalled())
            return;
        var root = HookConfigFile.Read(ConfigPath);
        var servers = (JsonObject)root["mcpServers"]!;
        servers.Remove(ServerName);
        if (servers.Count == 0)
            root.Remove("mcpServers");
        HookConfigFile.Write(ConfigPath, root);
    }

    /// <summary>The setup to paste into any MCP client, and the commands for Claude Code and Codex.</summary>
    public string SetupText()
    {
        var server = new JsonObject { ["mcpServers"] = new JsonObject { [ServerName] = new JsonObject { ["command"] = ServerProgram } } };
        return "Any MCP client (its JSON settings):" + Environment.NewLine + server.ToJsonString() + Environment.NewLine + Environment.NewLine
            + "Claude Code:" + Environment.NewLine + $"claude mcp add {ServerName} -- \"{ServerProgram}\"" + Environment.NewLine + Environment.NewLine
            + "Codex:" + Environment.NewLine + $"codex mcp add {ServerName} -- \"{ServerProgram}\"" + Environment.NewLine;
    }
}
