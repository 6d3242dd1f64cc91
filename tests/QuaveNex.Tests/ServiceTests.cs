/*
 * Drives a running service through its pipe client and checks the database rows each command
 * leaves behind. The first test follows one agent's change from the write, through attribution,
 * into an undo plan and a stored copy, then sends each remaining command and three bad requests.
 * It finishes by pausing and restarting the service. The second test stands up a bare pipe server
 * that never replies, to check that the client returns null.
 */
using System.Diagnostics;
using System.IO.Pipes;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Snapshots;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>The monitor service, through its pipe, as the app and the hook reach it.</summary>
public class ServiceTests
{
    [Fact]
    public void The_service_credits_an_agents_change_and_answers_every_command()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var watched = Db.AddMonitoredFolder(folder);
        Db.SetMonitoredFolderSnapshots(watched.Id, true);
        // The GUID makes the marker unique, so the rule matches only the process this test starts;
        // the agent name takes the marker's last six characters.
        var marker = "quavenex-test-agent-" + Guid.NewGuid().ToString("N");
        var agent = "Test Agent " + marker[^6..];
        var rule = Db.AddAgentRule(new AgentRule { Agent = agent, CommandLineContains = marker });
        using var service = new ServiceHost();
        using var client = service.Client();
        try
        {
            var status = client.GetStatus()!;
            // On failure the message shows the attribution problem the service reported.
            Assert.True(status is { Monitoring: true, Attribution.On: true, Snapshots.On: true }, status.Attribution?.Problem);
            // The write waits until the folder's SnapshotsFromUtc is set.
            Assert.True(WaitUntil(() => Db.GetMonitoredFolders().Single(f => f.Id == watched.Id).SnapshotsFromUtc is not null));

            // A program whose command line the rule names writes a file.
            var path = Path.Combine(folder, "made.txt");
            // The shell's ':' no-op puts the marker in the command line with no effect, and the
            // sleeps keep the process alive around the write.
            using var writer = Process.Start("sh", ["-c", $": {marker}; sleep 0.3; echo made by the agent > '{path}'; sleep 0.5"])!;
            writer.WaitForExit();
            FileEventRecord? Credited() => Db.GetFileEventsPage("Id", true, 0, 10, "Location", folder)
                .FirstOrDefault(r => r.AgentName == agent);
            Assert.True(WaitUntil(() => Credited() is not null), "no change was credited to the agent");
            var change = Credited()!;
            // The credited process must be the sh started here, matched by its id.
            Assert.Equal((path, writer.Id), (change.FullPath, change.ProcessId));
            var session = change.AgentSessionId!.Value;
            Assert.Equal(agent, Db.GetAgentSession(session)!.Agent);

            // The file didn't exist before the agent made it, so the plan's single item removes
            // it.
            var plan = client.PlanUndo(session)!.Plan!;
            Assert.Equal((path, UndoAction.Remove), (plan.Items.Single().Path, plan.Items.Single().Action));
            // The stored copy holds echo's output, trailing newline included.
            Assert.Equal("made by the agent\n"u8.ToArray(), client.ReadCopy(path, Db.GetLatestFileVersion(path)!.Hash!));

            File.WriteAllText(path, "about to be edited");
            var preEdit = client.PreEdit(path, "Codex")!;
            // Either outcome passes, because the content may already have been copied.
            Assert.True(preEdit is { Ok: true, Result: nameof(PreEditOutcome.Stored) or nameof(PreEditOutcome.Unchanged) }, preEdit.Error);
            Assert.True(Db.HasFileVersion(path, SnapshotStore.HashOf("about to be edited"u8.ToArray())));
            // The hook is recorded as seen under the agent name passed to PreEdit.
            Assert.NotNull(Db.GetHookSeenUtc("Codex"));

            Assert.True(client.Send(ServiceCommands.Reload)!.Ok);
            Assert.True(client.Send(ServiceCommands.RestartPipeline)!.Status!.Monitoring);
            Assert.True(client.Send(ServiceCommands.ClearSnapshots)!.Ok);
            // Clearing snapshots logs exactly one event with that file name.
            Assert.Equal(1, Db.GetFileEventCount("File Name", "Snapshot History Cleared"));

            // What the service refuses comes back as an answer, on a connection that stays usable.
            Assert.Equal("Unknown command 'bogus'.", client.Send("bogus")!.Error);
            Assert.Equal("pre-edit needs a full path.", client.PreEdit("relative/made.txt")!.Error);
            Assert.False(client.Send(new ServiceRequest(ServiceCommands.ReadCopy, Path: path, Hash: "not-a-hash", Offset: 0))!.Ok);

            // A pause holds across a restart of the service, until it is resumed.
            Assert.False(client.Send(ServiceCommands.Pause)!.Status!.Monitoring);
            // The client opened before the stop is used again after the restart.
            service.Stop();
            service.Start();
            Assert.False(client.GetStatus()!.Monitoring);
            Assert.True(client.Send(ServiceCommands.Resume)!.Status!.Monitoring);
        }
        finally
        {
            // Cleanup removes the folder and the rule, since every test shares one database.
            service.Stop();
            Db.RemoveMonitoredFolder(watched.Id);
            Db.DeleteAgentRule(rule);
        }
    }

    [Fact]
    public void A_connection_that_breaks_before_the_reply_gives_no_answer()
    {
        var name = "QuaveNex-Test-Broken-" + Guid.NewGuid().ToString("N");
        // Each connection closes with the request unread, so the client's read fails.
        var server = Task.Run(() =>
        {
            // The server accepts two connections, holds each for 200 ms and then disposes it
            // without reading or writing.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                using var pipe = new NamedPipeServerStream(name);
                pipe.WaitForConnection();
                Thread.Sleep(200);
            }
        });
        using var client = new ServiceClient(name, connectTimeoutMilliseconds: 3_000);
        Assert.Null(client.Send(ServiceCommands.Status));
        // The loop ends only after a second connection, so this passing shows that the client
        // connected twice.
        Assert.True(server.Wait(5_000));
    }
}
