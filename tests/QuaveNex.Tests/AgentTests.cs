/*
 * Tests agent rules and agent sessions against the shared Db. It covers the rule validation
 * messages, adding, editing and deleting user rules, the protection and reseeding of built-in
 * rules, grouping attributed changes into sessions split by a quiet gap, keeping the app's own
 * changes and unmatched changes out of sessions, and the process tracker choosing between nested
 * agents.
 */
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>Agent rules, and attributed changes grouped into agent sessions.</summary>
public class AgentTests
{
    [Fact]
    public void Rules_are_checked_added_edited_and_deleted_and_built_in_rules_stay()
    {
        // ValidateAgentRule is static and returns a message, while AddAgentRule throws
        // ArgumentException for a rule it refuses.
        Assert.Equal("Give the agent a name.", DatabaseManager.ValidateAgentRule(new AgentRule { Agent = " ", Image = "a.exe" }));
        // The reserved name is still caught when it is padded with spaces and written in lower
        // case.
        Assert.Contains("reserved", DatabaseManager.ValidateAgentRule(new AgentRule { Agent = " quavenex ", Image = "a.exe" }));
        Assert.Equal("The program name is just the file name, like mytool.exe.",
            DatabaseManager.ValidateAgentRule(new AgentRule { Agent = "Mine", Image = "bin/mytool" }));
        // " ab " is four characters long but is still rejected, so the text is measured after
        // trimming, as two characters.
        Assert.StartsWith("Make the command line text at least 4",
            DatabaseManager.ValidateAgentRule(new AgentRule { Agent = "Mine", CommandLineContains = " ab " }));
        // A rule that has a name but neither a program nor command line text is refused.
        Assert.Throws<ArgumentException>(() => Db.AddAgentRule(new AgentRule { Agent = "Mine" }));

        var id = Db.AddAgentRule(new AgentRule { Agent = " Mine ", Image = "mytool.exe" });
        var mine = Db.GetAgentRules().Single(r => r.Id == id);
        // The name is stored trimmed, and a user rule gets sort order 1000.
        Assert.Equal(("Mine", false, 1000), (mine.Agent, mine.IsBuiltIn, mine.SortOrder));
        mine.CommandLineContains = "--agent";
        Assert.True(Db.UpdateAgentRule(mine));
        Assert.Equal("--agent", Db.GetAgentRules().Single(r => r.Id == id).CommandLineContains);

        // The app's own rule comes first, and built-in rules can be switched off but not edited or deleted.
        var builtIn = Db.GetAgentRules().Where(r => r.IsBuiltIn).ToList();
        Assert.Equal((DatabaseManager.OwnRuleKey, DatabaseManager.OwnAgentName), (builtIn[0].RuleKey, builtIn[0].Agent));
        var claude = builtIn[1];
        claude.Agent = "Someone Else";
        // For a built-in rule, UpdateAgentRule and DeleteAgentRule return false instead of
        // throwing. SetAgentRuleEnabled is the only change that takes effect on it.
        Assert.False(Db.UpdateAgentRule(claude));
        Assert.False(Db.DeleteAgentRule(claude.Id));
        Db.SetAgentRuleEnabled(claude.Id, false);
        Assert.False(Db.GetAgentRules().Single(r => r.Id == claude.Id).Enabled);
        // The rule is switched back on so the shared database keeps its seeded state.
        Db.SetAgentRuleEnabled(claude.Id, true);

        // Starting again seeds nothing twice.
        Db.Initialize();
        Assert.Equal(builtIn.Count, Db.GetAgentRules().Count(r => r.IsBuiltIn));
        Assert.True(Db.DeleteAgentRule(id));
    }

    [Fact]
    public void Attributed_changes_form_one_session_until_a_quiet_gap_opens_the_next()
    {
        var root = NewFolder();
        var agent = "Agent " + Guid.NewGuid().ToString("N");
        var t0 = DateTime.UtcNow.AddHours(-2);
        var gap = DatabaseManager.SessionQuietGap;
        // The gaps between changes are 1 minute, then exactly one SessionQuietGap, then one gap
        // plus 1 minute. So a pause equal to the gap still joins the session, and only a longer
        // pause splits it.
        var records = new[] { t0, t0.AddMinutes(1), t0.AddMinutes(1) + gap, t0.AddMinutes(2) + gap + gap }
            .Select((utc, i) => Change(Path.Combine(root, $"{i}.txt"), FileChangeType.Created, utc))
            .ToList();
        Db.InsertFileEvents(records);
        var attribution = new FileAttribution(4242, "claude.exe", "claude.exe(4242)", agent, false, $"{agent}|4242|{t0:o}");
        DatabaseManager.AttributionUpdate Update(int i) => new(records[i].Id, records[i].DetectedUtc, attribution);

        // The cache carries a session from one batch to the next, as the backfill keeps it.
        var cache = new Dictionary<string, DatabaseManager.AgentSessionRef?>();
        Db.ApplyAttributions([Update(0), Update(1)], cache);
        Db.ApplyAttributions([Update(2)], cache);
        // The fourth change is applied with an empty cache and ends up in a session of its own.
        Db.ApplyAttributions([Update(3)], new Dictionary<string, DatabaseManager.AgentSessionRef?>());

        var rows = Db.GetFileEventsByIds(records.Select(r => r.Id)).OrderBy(r => r.Id).ToList();
        Assert.All(rows, r => Assert.Equal((agent, "claude.exe", 4242), (r.AgentName, r.ProcessName, r.ProcessId)));
        var ids = rows.Select(r => r.AgentSessionId!.Value).ToList();
        Assert.Equal(ids[0], ids[1]);
        Assert.Equal(ids[1], ids[2]);
        Assert.NotEqual(ids[2], ids[3]);

        var sessions = Db.GetAgentSessions().Where(s => s.Agent == agent).ToList();
        // Sessions come back newest first: the later session's id, then the first one's.
        Assert.Equal([ids[3], ids[0]], sessions.Select(s => s.Id));
        // The first session counts three created files and three rows, matching changes 0 to 2.
        Assert.Equal((3, 3), (sessions[1].Created, sessions[1].Rows));
        Assert.Equal(agent, Db.GetAgentSession(ids[0])!.Agent);
        // An unknown session id gives null.
        Assert.Null(Db.GetAgentSession(-1));
        Assert.Equal(3, Db.GetFileEventCount(agentFilter: AgentFilter.ForSession(ids[0])));
        Assert.Contains(agent, Db.GetAgentNames());
    }

    [Fact]
    public void The_apps_own_changes_and_unmatched_programs_get_no_session()
    {
        var root = NewFolder();
        var records = new[] { "own.txt", "other.txt" }
            .Select(name => Change(Path.Combine(root, name), FileChangeType.Modified, DateTime.UtcNow)).ToList();
        Db.InsertFileEvents(records);

        // One change is credited to the app's own agent name, and the other to
        // FileAttribution.Unknown for pid 8.
        Db.ApplyAttributions(
        [
            new(records[0].Id, records[0].DetectedUtc,
                new FileAttribution(7, "QuaveNexAI.exe", "QuaveNexAI.exe(7)", DatabaseManager.OwnAgentName, false, "QuaveNex|7|x")),
            new(records[1].Id, records[1].DetectedUtc, FileAttribution.Unknown(8)),
        ], new Dictionary<string, DatabaseManager.AgentSessionRef?>());

        var rows = Db.GetFileEventsByIds(records.Select(r => r.Id)).OrderBy(r => r.Id).ToList();
        Assert.Equal((DatabaseManager.OwnAgentName, (long?)null), (rows[0].AgentName, rows[0].AgentSessionId));
        // An unknown attribution is shown by its pid, as "pid 8". Neither row gets a session id.
        Assert.Equal(("pid 8", (long?)null), (rows[1].ProcessName, rows[1].AgentSessionId));
        Assert.DoesNotContain(Db.GetAgentSessions(), s => s.Agent == DatabaseManager.OwnAgentName);
    }

    [Fact]
    public void A_write_under_agents_of_two_products_goes_to_the_nearer_and_is_marked_ambiguous()
    {
        // There are two rules for different agents. far.exe (pid 10) starts near.exe (pid 11),
        // which starts sh (pid 12).
        var tracker = new ProcessTracker(new AgentRuleMatcher(
            [new AgentRule { Agent = "Near", Image = "near.exe" }, new AgentRule { Agent = "Far", Image = "far.exe" }]));
        var t0 = DateTime.UtcNow.AddMinutes(-1);
        tracker.OnStart(10, 1, "far.exe", "far.exe", t0);
        tracker.OnStart(11, 10, "near.exe", "near.exe", t0.AddSeconds(1));
        tracker.OnStart(12, 11, "sh", "sh -c edit", t0.AddSeconds(2));
        // sh matches no rule, so it is credited to near.exe, its closer ancestor. The far.exe
        // match above it sets EditorAmbiguous.
        var attribution = tracker.Attribute(12);
        Assert.Equal(("Near", true), (attribution.AgentName, attribution.EditorAmbiguous));
    }
}
