/*
 * Tests the hook and MCP programs as child processes started from the test binary's folder,
 * feeding stdin and reading stdout, plus the installers' edits to agent config files under a
 * temporary home. The hook test starts the real service through ServiceHost and pauses it, so the
 * only copy made comes from the hook. Both child programs run with LC_ALL set to a Latin-1 locale
 * while their input holds accented names, so any mixing of console and pipe encodings would show
 * up.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Hooks;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Snapshots;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>The hook agents run before an edit, the MCP server, and the installers that wire them in.</summary>
public class HookTests
{
    [Fact]
    public void A_tool_call_names_the_full_paths_of_the_files_it_will_change()
    {
        var project = NewFolder();
        var write = new JsonObject { ["cwd"] = project, ["tool_name"] = "Write", ["tool_input"] = new JsonObject { ["file_path"] = Path.Combine(project, "a.txt"), ["content"] = "x" } };
        // A Write call names one absolute path.
        Assert.Equal([Path.Combine(project, "a.txt")], HookInput.PathsToCopy(write.ToJsonString(), HookAgent.ClaudeCode));

        // In the patch, relative paths are joined to cwd, an absolute one is kept, the added file
        // is left out, and a move names both its old and new path.
        var patch = "*** Begin Patch\n*** Update File: src/a.cs\n@@\n-x\n+y\n*** Add File: new.cs\n+z\n*** Delete File: /abs/old.cs\n"
                    + "*** Update File: b.cs\n*** Move to: c.cs\n*** End Patch";
        var codex = new JsonObject { ["cwd"] = project, ["tool_name"] = "apply_patch", ["tool_input"] = new JsonObject { ["command"] = patch } };
        Assert.Equal([Path.Combine(project, "src", "a.cs"), "/abs/old.cs", Path.Combine(project, "b.cs"), Path.Combine(project, "c.cs")],
            HookInput.PathsToCopy(codex.ToJsonString(), HookAgent.Codex));

        // Input that isn't JSON yields no paths rather than throwing.
        Assert.Empty(HookInput.PathsToCopy("not json", HookAgent.Codex));
        // Argument and ParseArgument round-trip an agent, while an unknown name gives null.
        Assert.Equal((HookAgent.Codex, (HookAgent?)null), (HookInput.ParseArgument(HookInput.Argument(HookAgent.Codex)), HookInput.ParseArgument("vim")));
    }

    [Fact]
    public void The_hook_command_leaves_a_copy_before_the_edit_and_never_stops_it()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "edité.txt");
        File.WriteAllText(path, "as it was");
        var watched = Db.AddMonitoredFolder(folder);
        Db.SetMonitoredFolderSnapshots(watched.Id, true);
        // file_path is relative and accented. The relaxed encoder keeps é as raw UTF-8 instead of
        // escaping it.
        var envelope = new JsonObject { ["cwd"] = folder, ["tool_name"] = "Edit", ["tool_input"] = new JsonObject { ["file_path"] = "edité.txt" } }
            .ToJsonString(new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        try
        {
            using (var service = new ServiceHost())
            using (var client = service.Client())
            {
                // Waits until the service has taken the folder's first copies.
                Assert.True(WaitUntil(() => Db.GetMonitoredFolders().Single(f => f.Id == watched.Id).SnapshotsFromUtc is not null));
                // While paused nothing else copies the file, so the copy is the hook's.
                client.Send(ServiceCommands.Pause);
                File.WriteAllText(path, "just before the agent's edit");

                // RunHook also checks that the hook printed nothing and exited within ten seconds.
                // An exit code of 0 lets the edit go ahead.
                Assert.Equal(0, RunHook(envelope, service.PipeName));
                var copy = Db.GetFileHistory(path).First();
                Assert.Equal((SnapshotCapturer.Sources.PreEdit, SnapshotStore.HashOf("just before the agent's edit"u8.ToArray())),
                    (copy.Source, copy.Version.Hash));
                // The hook also records when it was last seen for the agent.
                Assert.NotNull(Db.GetHookSeenUtc(HookInput.AgentName(HookAgent.ClaudeCode)));
                client.Send(ServiceCommands.Resume);
            }

            // With no service to ask, the edit still goes ahead.
            Assert.Equal(0, RunHook(envelope, "QuaveNex-Test-Nobody"));
        }
        finally
        {
            Db.RemoveMonitoredFolder(watched.Id);
        }
    }

    [Fact]
    public void The_mcp_server_answers_its_tools_from_the_log()
    {
        var folder = NewFolder();
        var agent = "Mcp Agent " + Guid.NewGuid().ToString("N");
        var made = Change(Path.Combine(folder, "made.txt"), FileChangeType.Created, DateTime.UtcNow, "agent.exe");
        var moved = Change(Path.Combine(folder, "movéd.txt"), FileChangeType.Renamed, DateTime.UtcNow, "agent.exe");
        moved.OldPath = Path.Combine(folder, "old.txt");
        Db.InsertFileEvents([made, moved]);
        var attribution = new FileAttribution(5, "agent.exe", "agent.exe(5)", agent, false, $"{agent}|5|x");
        // Both rows go to one fresh agent, so the MCP tools have a single session to report.
        Db.ApplyAttributions([new(made.Id, made.DetectedUtc, attribution), new(moved.Id, moved.DetectedUtc, attribution)],
            new Dictionary<string, DatabaseManager.AgentSessionRef?>());
        var session = Db.GetFileEventsByIds([made.Id]).Single().AgentSessionId!.Value;

        // The notification has no id and gets no reply, so nine messages yield eight replies.
        var replies = RunMcp(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            Call(3, "agent_sessions", new JsonObject { ["agent"] = agent }),
            Call(4, "session_files", new JsonObject { ["session"] = session }),
            Call(5, "recent_changes", new JsonObject { ["folder"] = folder }),
            Call(6, "file_history", new JsonObject { ["path"] = moved.OldPath }),
            Call(7, "undo_everything", new JsonObject()),
            """{"jsonrpc":"2.0","id":8,"method":"resources/list"}""");

        Assert.Equal(8, replies.Count);
        Assert.Equal("quavenex", (string?)replies[0]["result"]!["serverInfo"]!["name"]);
        Assert.Equal(4, replies[1]["result"]!["tools"]!.AsArray().Count);
        Assert.Equal(session, (long)Text(replies[2])["sessions"]![0]!["session"]!);
        // In the session's files, the rename shows as Changed with the path it had before.
        Assert.Equal([("Created", null), ("Changed", moved.OldPath)],
            Text(replies[3])["files"]!.AsArray().Select(f => ((string?)f!["what_happened"], (string?)f["renamed_from"])));
        // Both rows share the folder, and the rename, inserted second, comes first.
        Assert.Equal(["Renamed", "Created"], Text(replies[4])["changes"]!.AsArray().Select(c => (string?)c!["change"]));
        // Asking file_history for the old path finds the entry for the file under its new name.
        Assert.Equal(moved.FullPath, (string?)Text(replies[5])["changes"]![0]!["path"]);
        // The call to undo_everything comes back as a tool result with isError set, not as a
        // JSON-RPC error.
        Assert.True((bool)replies[6]["result"]!["isError"]!);
        // -32601 is JSON-RPC's method-not-found code, returned for resources/list.
        Assert.Equal(-32601, (int)replies[7]["error"]!["code"]!);
    }

    [Fact]
    public void Installing_keeps_the_agents_other_settings_once_and_removing_takes_out_only_its_own()
    {
        var home = NewFolder();
        var hooks = new AgentHookInstaller(home, "/opt/quavenex");
        var settings = hooks.ConfigPath(HookAgent.ClaudeCode);
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        // The existing settings hold a theme and another hook under PostToolUse, which must
        // survive both install and removal.
        var before = """{"theme":"dark","hooks":{"PostToolUse":[{"matcher":"Bash","hooks":[{"type":"command","command":"lint"}]}]}}""";
        File.WriteAllText(settings, before);

        hooks.Install(HookAgent.ClaudeCode);
        var installed = File.ReadAllText(settings);
        Assert.True(hooks.IsInstalled(HookAgent.ClaudeCode));
        Assert.Contains("\"/opt/quavenex/QuaveNexHook\" --agent claude-code", JsonNode.Parse(installed)!["hooks"]!["PreToolUse"]![0]!["hooks"]![0]!["command"]!.ToString());
        // Install saves the original file beside itself with .quavenex-backup appended.
        Assert.Equal(before, File.ReadAllText(settings + ".quavenex-backup"));
        hooks.Install(HookAgent.ClaudeCode);
        // A second install leaves the file byte for byte the same, so the hook isn't added twice.
        Assert.Equal(installed, File.ReadAllText(settings));
        Assert.False(hooks.IsInstalled(HookAgent.Codex));

        hooks.Remove(HookAgent.ClaudeCode);
        // DeepEquals compares structure, so formatting may change after Remove while the content
        // must match what was there before.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(before), JsonNode.Parse(File.ReadAllText(settings))));

        var mcp = new McpInstaller(home, "/opt/quavenex");
        Directory.CreateDirectory(Path.GetDirectoryName(mcp.ConfigPath)!);
        File.WriteAllText(mcp.ConfigPath, """{"mcpServers":{"other":{"command":"x"}}}""");
        mcp.Install();
        // The quavenex server is added after the existing entry, which stays in place.
        Assert.Equal(["other", "quavenex"], JsonNode.Parse(File.ReadAllText(mcp.ConfigPath))!["mcpServers"]!.AsObject().Select(s => s.Key));
        Assert.Contains("/opt/quavenex/QuaveNexMcp", mcp.SetupText());
        mcp.Remove();
        Assert.False(mcp.IsInstalled());
        Assert.Equal(["other"], JsonNode.Parse(File.ReadAllText(mcp.ConfigPath))!["mcpServers"]!.AsObject().Select(s => s.Key));

        // A file that isn't JSON is left as it is.
        File.WriteAllText(settings, "{ not json");
        // Install throws on the unparsable file and leaves its text untouched.
        Assert.Throws<InvalidDataException>(() => hooks.Install(HookAgent.ClaudeCode));
        Assert.Equal("{ not json", File.ReadAllText(settings));
    }

    /// <summary>A console whose code page isn't UTF-8, while what goes over the pipes is.</summary>
    private const string Latin1Console = "en_US.ISO-8859-1";

    /// <summary>
    /// Writes the envelope to the hook's stdin and closes it so the hook sees end of input. Then it
    /// checks that stdout stays empty and the process exits within ten seconds, and returns the
    /// exit code.
    /// </summary>
    private static int RunHook(string envelope, string pipeName)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "QuaveNexHook"), ["--agent", "claude-code"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The override points the hook at the given pipe, whether a test service listens there or
        // not.
        start.Environment[ServiceProtocol.PipeNameOverrideVariable] = pipeName;
        start.Environment["LC_ALL"] = Latin1Console;
        using var hook = Process.Start(start)!;
        hook.StandardInput.Write(envelope);
        hook.StandardInput.Close();
        Assert.Equal("", hook.StandardOutput.ReadToEnd());
        Assert.True(hook.WaitForExit(10_000));
        return hook.ExitCode;
    }

    /// <summary>
    /// Writes each message as one line and closes stdin so the server can finish. Each non-empty
    /// output line is parsed as one JSON reply.
    /// </summary>
    private static List<JsonNode> RunMcp(params string[] lines)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "QuaveNexMcp"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["LC_ALL"] = Latin1Console;
        using var server = Process.Start(start)!;
        foreach (var line in lines)
            server.StandardInput.WriteLine(line);
        server.StandardInput.Close();
        // All of stdout is read before waiting for exit, so the server never stalls on a full
        // output pipe.
        var replies = server.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.True(server.WaitForExit(10_000));
        return replies;
    }

    /// <summary>
    /// Builds one tools/call request line for a named tool and its arguments.
    /// </summary>
    private static string Call(int id, string tool, JsonObject arguments) =>
        new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments },
        }.ToJsonString();

    /// <summary>A tool's answer, as the JSON its text content holds.</summary>
    private static JsonNode Text(JsonNode reply) =>
        JsonNode.Parse((string)reply["result"]!["content"]![0]!["text"]!)!;
}
