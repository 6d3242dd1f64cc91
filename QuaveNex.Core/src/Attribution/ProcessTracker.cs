using QuaveNex.Models;
using System.Collections.Concurrent;

namespace QuaveNex.Attribution;

/// <summary>
/// Live table of the machine's processes, kept by process start/stop notifications. A file write is
/// attributed by asking the tracker "who and what was responsible for this file".
///
/// Entries are mutated in place, so attribution is best-effort against PID reuse: an exited entry lingers
/// until Prune removes it.
/// </summary>
public sealed class ProcessTracker
{
    /// <summary>How long an exited process stays queryable before Prune may remove it.</summary>
    private static readonly TimeSpan KeepExitedFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Keyed by PID only, so a reused PID overwrites the earlier entry in place. OnStart replaces
    /// the whole entry rather than updating fields, so nothing from the old process carries over.
    /// </summary>
    private readonly ConcurrentDictionary<int, ProcessInfo> _processes = new();

    // Volatile: the rules can be swapped while notifications and attribution read them on other threads.
    private volatile AgentRuleMatcher _rules;

    /// <summary>
    /// This caps the walk even when ParentPid links never repeat, so a long ancestry costs at most
    /// 16 lookups and chain entries.
    /// </summary>
    private const int MaxDepth = 16;

    /// <summary>A chain breaks at a browser, so pages opened by an agent are not attributed to it.</summary>
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "brave.exe", "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "vivaldi.exe", "arc.exe",
        "chromium.exe", "librewolf.exe", "waterfox.exe", "iexplore.exe",
    };

    public ProcessTracker(AgentRuleMatcher rules) => _rules = rules;

    /// <summary>Processes currently tracked: started and not yet pruned after exiting. For diagnostics.</summary>
    public int Count => _processes.Count;

    /// <summary>The agent rules attributions are matched against; may be swapped at any time.</summary>
    public AgentRuleMatcher Rules { get => _rules; set => _rules = value ?? throw new ArgumentNullException(nameof(value)); }

    #region Notifications

    /// <summary>
    /// A process was created. Times are UTC. A null StartUtc means the creation time could not be read.
    /// </summary>
    public void OnStart(int pid, int parentPid, string image, string commandLine, DateTime? startUtc) =>
        _processes[pid] = new ProcessInfo
        {
            Pid = pid,
            ParentPid = parentPid,
            Image = image,
            CommandLine = commandLine ?? string.Empty,
            StartUtc = startUtc,
        };

    /// <summary>
    /// A process ended. The entry stays until pruned, so a file from a process that outlived its parent can
    /// still be attributed.
    /// </summary>
    public void OnStop(int pid, DateTime exitedUtc)
    {
        // A stop for a PID that was never seen, or was already pruned, is ignored rather than
        // added.
        if (_processes.TryGetValue(pid, out var process))
            process.ExitedUtc = exitedUtc;
    }

    #endregion

    public ProcessInfo? Get(int pid) => _processes.TryGetValue(pid, out var process) ? process : null;

    /// <summary>
    /// Who and what was responsible for a file a process wrote. Walks from the writer towards its oldest
    /// ancestor: the recognised agent nearest the writer wins, and a browser, a parent that started after its
    /// child, or MaxDepth ends the chain. The whole chain is returned as text.
    /// </summary>
    public FileAttribution Attribute(int pid)
    {
        var process = Get(pid);
        if (process is null)
            return FileAttribution.Unknown(pid);

        // The rules are read once, so the whole walk uses one rule set even if Rules is swapped
        // partway through.
        var rules = Rules;
        var chain = new List<string>();
        AgentRule? agent = null;        // the recognised agent nearest the writer
        ProcessInfo? ascribedTo = null; // what the session key is keyed on: the topmost ancestor of that same agent
        var editorAmbiguous = false;    // another agent above the ascribed one, but of a different product
        // HashSet.Add returns false for a PID already visited, which ends the loop on a cycle such
        // as 4→7→4.
        var seen = new HashSet<int>();  // a cycle in ParentPid would otherwise loop

        var current = process;
        for (var depth = 0; current is not null && depth < MaxDepth && seen.Add(current.Pid); depth++)
        {
            // The browser is still added to the chain text before the walk stops there.
            chain.Add($"{current.Image}({current.Pid})");
            if (IsBrowser(current.Image))
                break;

            // Only the first match counts as the agent; later matches can only move ascribedTo up
            // or flag ambiguity.
            if (agent is null)
            {
                var direct = rules.Match(current);
                if (direct is not null)
                {
                    agent = direct;
                    ascribedTo = current;
                }
            }
            else if (!editorAmbiguous)
            {
                // A match higher up is either the same product, which the session moves up to, or another one,
                // which stops the climb.
                var above = rules.Match(current);
                if (above is not null)
                {
                    // With the same product the session key moves to the higher process. Several
                    // nested instances then share one session, keyed on the outermost.
                    if (above.Agent == agent!.Agent)
                        ascribedTo = current;
                    else
                        editorAmbiguous = true;
                }
            }

            // A ParentPid that is not tracked gives null, which ends the loop normally.
            var parent = Get(current.ParentPid);
            // The lifted comparison is false when either StartUtc is null, so an unreadable start
            // time never breaks the chain.
            if (parent?.StartUtc > current.StartUtc) // a parent started after its child is a reused PID
                break;
            current = parent;
        }

        // SessionKey is built only when a rule matched. Walks that found no agent return a null
        // session key.
        return new FileAttribution(
            process.Pid,
            process.Image,
            string.Join(" <- ", chain),
            agent?.Agent,
            editorAmbiguous || (agent?.EditorAmbiguous ?? false),
            agent is null || ascribedTo is null ? null : SessionKey(agent, ascribedTo));
    }

    /// <summary>Whether this image is a browser, where the chain rule above breaks.</summary>
    public static bool IsBrowser(string image) => Browsers.Contains(image);

    /// <summary>
    /// The agent session a matched ancestor opened: the agent, the ancestor's PID and its start time. An
    /// ancestor whose creation time could not be read is marked "running-at-start".
    /// </summary>
    private static string SessionKey(AgentRule agent, ProcessInfo process) =>
        $"{agent.Agent}|{process.Pid}|{process.StartUtc?.ToString("o") ?? "running-at-start"}";

    /// <summary>
    /// Removes processes that exited longer ago than KeepExitedFor, except those that are still the parent of
    /// a live process, so a live child's chain does not break. Returns how many were removed.
    /// </summary>
    public int Prune(DateTime nowUtc)
    {
        // This holds the parent PIDs of processes still running, not their own PIDs. Prune uses it
        // to keep exited parents that a live child still points to.
        var liveParents = new HashSet<int>();
        foreach (var process in _processes.Values)
            if (process.ExitedUtc is null)
                liveParents.Add(process.ParentPid);

        var removed = 0;
        // This removes only if the entry is still the same instance. If a reused PID was re-added
        // by OnStart since the scan began, the new entry is left alone.
        foreach (var process in _processes.Values)
            if (process.ExitedUtc is { } exitedUtc && nowUtc - exitedUtc > KeepExitedFor
                && !liveParents.Contains(process.Pid) && _processes.TryRemove(new KeyValuePair<int, ProcessInfo>(process.Pid, process)))
                removed++;
        // The count covers this pass only. Entries kept as parents of live processes are
        // reconsidered once those children exit.
        return removed;
    }
}
