using QuaveNex.Data;

namespace QuaveNex.Snapshots;

/// <summary>
/// Carries out an undo, and can take an undo back again.
///
/// A step acts only if the file is still as the plan expects; if it has
/// changed, or can't be read, it is left alone. Files an undo removes go
/// to the Recycle Bin.
/// </summary>
public sealed partial class UndoRunner
{
    private readonly DatabaseManager _db;
    private readonly CopyReader _readCopy;
    private readonly Action<string> _recycle;

    /// <summary>Fetches a stored copy of a file, verified against its hash.</summary>
    public delegate byte[]? CopyReader(string path, string hash);

    public UndoRunner(DatabaseManager db, CopyReader readCopy, Action<string>? recycle = null)
    {
        _db = db;
        _readCopy = readCopy;
        // Without a recycler given, files an undo removes go to the Recycle Bin; passing one lets
        // the caller choose where they go.
        _recycle = recycle ?? RecycleBin.Send;
    }

    /// <summary>Undoes what the preview showed, minus what you unticked.</summary>
    public UndoRunResult Run(
        UndoPlan plan,
        IEnumerable<string> keep,
        IEnumerable<string> force,
        string? userName)
    {
        // Paths compare without regard to case, so an unticked or forced path matches its plan
        // item whatever its casing.
        var keepSet = new HashSet<string>(keep ?? [], StringComparer.OrdinalIgnoreCase);
        var forceSet = new HashSet<string>(force ?? [], StringComparer.OrdinalIgnoreCase);
        long runId = _db.StartUndoRun(plan.SessionId, null, userName);
        var results = new List<UndoFileResult>();

        // Moves run first, then reverts and restores, then removals, then folder removals; within
        // each group longer paths come first, so a folder's contents are handled before the folder
        // itself.
        foreach (var item in plan.Items.OrderBy(Order).ThenByDescending(i => i.Path.Length))
        {
            // Only a conflict the person chose to force takes its forced action, and only if the
            // plan gives one; any other item keeps its planned action.
            UndoAction action = item.Action == UndoAction.Conflict && forceSet.Contains(item.Path)
                ? item.IfForced ?? item.Action
                : item.Action;

            string? expected = item.Expected;
            string? movedTo = null;
            UndoFileResult result;

            if (!IsChange(action))
            {
                // A conflict nobody forces: the agent's own later work stands.
                result = Skip(item, action, item.Detail);
            }
            else if (keepSet.Contains(item.Path))
            {
                result = Skip(item, action, "Kept the agent's version (unticked in the preview).");
            }
            else
            {
                (result, expected, movedTo) = Apply(item, action);
            }

            results.Add(result);
            // For a move the recorded "before" is the file's expected state at the place it was
            // moved from, so a later reverse can check it there.
            _db.AddUndoRunFile(runId, item.Path, action.ToString(), result.Outcome.ToString(), result.Detail,
                action == UndoAction.Move ? item.MoveFrom : null,
                action == UndoAction.Move ? item.MoveFromExpected : expected,
                movedTo);
        }

        return Finish(runId, plan.SessionId, plan.Agent, userName, results, undone: true);
    }

    /// <summary>
    /// Puts one file back to one of its remembered versions — the agent's,
    /// or an earlier one — leaving what's there alone only when something
    /// has changed since you chose.
    /// </summary>
    public UndoRunResult RestoreVersion(string path, string hash, string? expected, string? userName)
    {
        // An expected state of "absent" means nothing is at the path, so the chosen version is
        // restored there rather than reverted over something.
        var action = expected == "absent" ? UndoAction.Restore : UndoAction.Revert;
        var item = new UndoPlanItem(path, action, "The chosen version.", RestoreHash: hash, Expected: expected);

        long runId = _db.StartUndoRun(null, null, userName);
        UndoFileResult result;
        string? after = null;
        string? movedTo = null;

        // A null expected state means the file couldn't be read when it was chosen, so nothing is
        // attempted.
        if (expected is not null)
            (result, after, movedTo) = Apply(item, action);
        else
            result = Refuse(item, action, "In use by another program; left as it is.");

        if (result.Outcome == UndoOutcome.Done)
            result = result with { Detail = "Back to the chosen version." };
        else if (result.Detail.StartsWith("Changed since the preview", StringComparison.Ordinal))
            result = result with { Detail = "Changed since you chose the version; left as it is." };

        _db.AddUndoRunFile(runId, path, action.ToString(), result.Outcome.ToString(), result.Detail,
            null, after, movedTo);
        _db.FinishUndoRun(runId, result.Outcome == UndoOutcome.Done ? 1 : 0,
            result.Outcome == UndoOutcome.Skipped ? 1 : 0,
            result.Outcome == UndoOutcome.Failed ? 1 : 0);
        _db.LogJournalEvent("File Version Restored", $"{path}: {result.Detail} (undo {runId})", userName);

        return new UndoRunResult(runId, new[] { result });
    }

    /// <summary>What a path is like right now, in the vocabulary the plans use.</summary>
    public static string? CurrentState(string path)
    {
        if (!File.Exists(path)) return "absent";
        var hash = SnapshotStore.HashFile(path);
        // Null when the file exists but can't be hashed, as opposed to "absent" when nothing is
        // there.
        return hash is null ? null : "sha256:" + hash;
    }

    /// <summary>
    /// Undoes an undo: every file that undo put back goes back to how it
    /// was, if there's still room for it — "undone" is reversible too.
    /// </summary>
    public UndoRunResult Reverse(long runId, string? userName)
    {
        var run = _db.GetUndoRun(runId) ?? throw new InvalidOperationException($"There is no undo {runId}.");
        if (run.ReversedByRunId is not null)
            throw new InvalidOperationException("That undo has already been undone.");

        long reverseRunId = _db.StartUndoRun(run.AgentSessionId, runId, userName);
        var results = new List<UndoFileResult>();

        // Folders the undo removed are made again first, parents before
        // children; the rest of its steps are taken back in reverse order.
        var steps = _db.GetUndoRunFiles(runId).Where(f => f.Outcome == "Done").ToList();
        // Folders are made shortest path first, so each parent exists before its children; the
        // other steps are taken back in the opposite order to how the undo did them.
        foreach (var step in steps.Where(s => s.Action == UndoAction.RemoveFolder.ToString()).OrderBy(s => s.Path.Length)
                     .Concat(steps.Where(s => s.Action != UndoAction.RemoveFolder.ToString()).Reverse()))
        {
            var (result, after, movedTo) = ReverseStep(step);
            results.Add(result);
            _db.AddUndoRunFile(reverseRunId, step.Path, "Reverse" + step.Action, result.Outcome.ToString(), result.Detail,
                step.Action == nameof(UndoAction.Move) ? step.Path : null, after, movedTo);
        }

        // Marking the run as reversed lets a second reverse of the same undo be refused above.
        _db.MarkUndoRunReversed(runId, reverseRunId);
        var session = run.AgentSessionId is { } s ? _db.GetAgentSession(s) : null;
        return Finish(reverseRunId, run.AgentSessionId, session?.Agent ?? "agent", userName, results, undone: false);
    }

    /// <summary>Carries out one step of a plan, if the file is still as the preview saw it.</summary>
    private (UndoFileResult Result, string? After, string? MovedTo) Apply(UndoPlanItem item, UndoAction action)
    {
        try
        {
            switch (action)
            {
                case UndoAction.Move:
                    if (File.Exists(item.Path) || Directory.Exists(item.Path))
                        return (Skip(item, action, "Something is at this name again; left as it is."), null, null);
                    if (item.MoveFrom is null)
                        return (Skip(item, action, "Changed since the preview; left as it is."), null, null);
                    var moveProblem = NotAsExpected(item.MoveFrom, item.MoveFromExpected, "preview");
                    if (moveProblem is not null)
                        return (Refuse(item, action, moveProblem), null, null);
                    // The folder the file lived in may have gone since, so it is made before the
                    // move.
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Path)!);
                    Retry(() => File.Move(item.MoveFrom, item.Path));
                    // The moved file's state is recorded as both before and after, because the
                    // move leaves its content as it was.
                    return (Done(item, action, "Moved back from " + item.MoveFrom + "."),
                        item.MoveFromExpected, item.MoveFromExpected);

                case UndoAction.Revert:
                case UndoAction.Restore:
                    var problem = NotAsExpected(item.Path, item.Expected, "preview");
                    if (problem is not null)
                        return (Refuse(item, action, problem), null, null);
                    var content = Fetch(item.Path, item.RestoreHash);
                    if (content is null)
                        return (Fail(item, action, "Its earlier version couldn't be fetched from the snapshot store."), null, null);
                    // The expected state is passed on, so a file that changes between the check
                    // above and the swap is still left alone.
                    if (!WriteReplacing(item.Path, content, item.Expected))
                        return (Refuse(item, action, "Changed while undo was putting it back; left as it is."), null, null);
                    return (Done(item, action, action == UndoAction.Revert ? "Back to its earlier version." : "Restored."),
                        item.Expected, "sha256:" + item.RestoreHash);

                case UndoAction.Remove:
                    var removeProblem = NotAsExpected(item.Path, item.Expected, "preview");
                    if (removeProblem is not null)
                        return (Refuse(item, action, removeProblem), null, null);
                    Retry(() => _recycle(item.Path));
                    return (Done(item, action, "Moved to the Recycle Bin."), item.Expected, "absent");

                case UndoAction.RemoveFolder:
                    if (!Directory.Exists(item.Path))
                        return (Skip(item, action, "Already gone."), null, null);
                    if (Directory.EnumerateFileSystemEntries(item.Path).Any())
                        return (Skip(item, action, "Not empty after undo; kept."), null, null);
                    Directory.Delete(item.Path);
                    return (Done(item, action, "Empty folder removed."), "folder", "absent");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (Fail(item, action, Describe(ex)), null, null);
        }
        // Reached only for actions the switch doesn't handle.
        return (Skip(item, action, item.Detail), null, null);
    }

    /// <summary>
    /// How well a remembered state matches what's on disk now.
    /// </summary>
    public enum StateCheck
    {
        /// <summary>Still how it was — safe to put it back, or to leave it.</summary>
        Matches,
        /// <summary>Something else — leave it be (for a change, this is a conflict).</summary>
        Differs,
        /// <summary>
        /// Can't be read right now — almost always because another program
        /// has it open. Worth telling, because it's different from "someone
        /// else changed it", and it means: close it and try again.
        /// </summary>
        Unreadable,
    }

    /// <summary>Is the file still exactly as the undo last left it?</summary>
    public static bool Matches(string path, string? expected) => Check(path, expected) == StateCheck.Matches;

    /// <summary>Is the file still as the undo last left it — and if not, why not.</summary>
    public static StateCheck Check(string path, string? expected)
    {
        if (expected is null) return StateCheck.Differs;
        // "absent" matches only when neither a file nor a folder is at the path.
        if (expected == "absent") return File.Exists(path) || Directory.Exists(path)
            ? StateCheck.Differs : StateCheck.Matches;
        if (!File.Exists(path)) return StateCheck.Differs;

        if (expected.StartsWith("sha256:", StringComparison.Ordinal))
        {
            var now = SnapshotStore.HashFile(path);
            if (now is null) return StateCheck.Unreadable;
            return now == expected["sha256:".Length..] ? StateCheck.Matches : StateCheck.Differs;
        }
        if (expected.StartsWith("meta:", StringComparison.Ordinal))
        {
            var fi = new FileInfo(path);
            // A "meta:" state matches only if both the length and the last-write time in ticks are
            // equal.
            return expected == $"meta:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}" ? StateCheck.Matches : StateCheck.Differs;
        }
        return StateCheck.Differs;
    }

    /// <summary>
    /// The agent's work has come back, after this change was undone. A
    /// file with a kept copy is put back exactly; one too big to have
    /// been copied is left as it is.
    /// </summary>
    private (UndoFileResult Result, string? After, string? MovedTo) ReverseStep(UndoRunFileRecord step)
    {
        var action = Enum.Parse<UndoAction>(step.Action);
        string? label = action switch
        {
            UndoAction.Move => "Moved again",
            UndoAction.Revert or UndoAction.Restore => step.Before == "absent" ? "Removed again" : "Agent's version back",
            UndoAction.Remove => "Put back",
            UndoAction.RemoveFolder => "Folder made again",
            _ => null,
        };

        UndoFileResult R(UndoOutcome outcome, string detail) =>
            new(step.Path, action, outcome, detail, label);

        try
        {
            switch (action)
            {
                case UndoAction.Move:
                    // A move is taken back only while its old place is free and the file is still
                    // as the undo left it.
                    if (step.MovedFrom is null || File.Exists(step.MovedFrom) || !Matches(step.Path, step.After))
                        return (R(UndoOutcome.Skipped, "Changed since the undo; left as it is."), null, null);
                    Directory.CreateDirectory(Path.GetDirectoryName(step.MovedFrom)!);
                    Retry(() => File.Move(step.Path, step.MovedFrom));
                    return (R(UndoOutcome.Done, "Moved to " + step.MovedFrom + " again."),
                        step.After, step.After);

                case UndoAction.Revert:
                case UndoAction.Restore:
                    if (!Matches(step.Path, step.After))
                        return (R(UndoOutcome.Skipped, "Changed since the undo; left as it is."), null, null);
                    if (step.Before == "absent")
                    {
                        Retry(() => _recycle(step.Path));
                        return (R(UndoOutcome.Done, "Moved to the Recycle Bin again."), step.After, "absent");
                    }
                    return PutBack(step, R);

                case UndoAction.Remove:
                    // A file the undo removed is put back only if nothing has taken its name
                    // since.
                    if (File.Exists(step.Path))
                        return (R(UndoOutcome.Skipped, "Something is at this name again; left as it is."), null, null);
                    return PutBack(step, R);

                case UndoAction.RemoveFolder:
                    Directory.CreateDirectory(step.Path);
                    return (R(UndoOutcome.Done, "Folder made again."), "absent", "folder");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (R(UndoOutcome.Failed, Describe(ex)), null, null);
        }
        return (R(UndoOutcome.Skipped, "Nothing to do."), null, null);
    }

    /// <summary>Restores the agent's version of a file an undo had removed or replaced.</summary>
    private (UndoFileResult, string?, string?) PutBack(UndoRunFileRecord step, Func<UndoOutcome, string, UndoFileResult> result)
    {
        var hash = step.Before;
        // A Before that isn't a "sha256:" hash had no copy kept, so there is nothing to put back
        // from.
        if (hash is null || !hash.StartsWith("sha256:", StringComparison.Ordinal))
            return (result(UndoOutcome.Skipped,
                step.Action == nameof(UndoAction.Remove)
                    ? "Too large to have been copied; it is in the Recycle Bin, if you want it back."
                    : "Too large to have been copied, so it can't be put back."), null, null);
        var agentHash = hash["sha256:".Length..];
        var content = Fetch(step.Path, agentHash);
        if (content is null)
            return (result(UndoOutcome.Failed,
                "Its version from before the undo couldn't be fetched from the snapshot store."), null, null);
        // No expected state here: a reverse checked the file at the step before, so the result of
        // this write is not checked.
        WriteReplacing(step.Path, content);
        return (result(UndoOutcome.Done, "Back as the agent left it."), step.After, "sha256:" + agentHash);
    }

    private UndoRunResult Finish(
        long runId, long? sessionId, string agent, string? userName,
        List<UndoFileResult> results, bool undone)
    {
        int done = results.Count(r => r.Outcome == UndoOutcome.Done);
        int skipped = results.Count(r => r.Outcome == UndoOutcome.Skipped);
        int failed = results.Count(r => r.Outcome == UndoOutcome.Failed);
        _db.FinishUndoRun(runId, done, skipped, failed);
        // The session is marked undone, or unmarked on a reverse, only when at least one file
        // actually changed.
        if (sessionId is { } session && done > 0)
            _db.SetAgentSessionUndone(session, undone ? DateTime.UtcNow : null);

        _db.LogJournalEvent(undone ? "Agent Session Undone" : "Undo Undone",
            $"{agent} session {sessionId}: {done} file(s) {(undone ? "put back" : "returned to how the agent left them")}, {skipped} left as they were, {failed} failed (undo {runId})",
            userName);
        return new UndoRunResult(runId, results);
    }

    // ── helpers ───────────────────────────────────────────────────────────

    /// <summary>Why the file is not as expected, or null if it is.</summary>
    private static string? NotAsExpected(string path, string? expected, string since)
    {
        var state = Check(path, expected);
        if (state == StateCheck.Matches) return null;
        return state == StateCheck.Unreadable
            ? "In use by another program; left as it is."
            : $"Changed since the {since}; left as it is.";
    }

    private byte[]? Fetch(string path, string hash)
    {
        var content = _readCopy(path, hash);
        // A copy is used only if its content hashes to the requested hash, compared in lower case,
        // so a wrong or damaged copy is treated as missing.
        return content is not null && SnapshotStore.HashOf(content) == hash.ToLowerInvariant() ? content : null;
    }

    /// <summary>
    /// Writes <paramref name="content"/> at <paramref name="path"/> by writing
    /// beside it and swapping the file in, so the target is never
    /// half-written at any point.
    ///
    /// Given <paramref name="expected"/> — what the file should look like
    /// — the swap checks itself: the file as it's displaced is checked
    /// before anything acts on it, and if it isn't what was expected, it's
    /// put back and nothing has changed. So a file that appears, or changes,
    /// in the instant between the preview's check and the swap can't be
    /// silently discarded.
    /// </summary>
    private static bool WriteReplacing(string path, byte[] content, string? expected = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp and displaced copies get random suffixes, so they don't clash with each other
        // or with files already beside the target.
        string temp = path + ".fsundo-" + Guid.NewGuid().ToString("N")[..8];
        string taken = path + ".fsundo-" + Guid.NewGuid().ToString("N")[..8];
        bool keepTaken = true;
        try
        {
            File.WriteAllBytes(temp, content);
            bool replaced = false;
            Retry(() =>
            {
                if (File.Exists(path))
                {
                    // The displaced file is kept only when there is an expected state to check it
                    // against.
                    File.Replace(temp, path, expected is null ? null : taken, ignoreMetadataErrors: true);
                    replaced = true;
                }
                else
                {
                    File.Move(temp, path);
                }
            });
            // Checking the displaced copy after the swap catches a change made in the moment
            // between the earlier check and the swap.
            if (replaced && expected is not null && Check(taken, expected) != StateCheck.Matches)
            {
                // Turned out to have changed after all: put it back, and
                // touch nothing.
                keepTaken = false;
                // Swaps the displaced file back in, so the path holds what was there before this
                // write.
                Retry(() => File.Replace(taken, path, null, ignoreMetadataErrors: true));
                keepTaken = true;
                return false;
            }
            return true;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
            if (keepTaken && File.Exists(taken)) File.Delete(taken);
        }
    }

    /// <summary>
    /// Conflicts share the middle rank so they keep their place among the reverts.
    /// </summary>
    private static int Order(UndoPlanItem item) => item.Action switch
    {
        UndoAction.Move => 0,          // free the way for the rest
        UndoAction.Revert or UndoAction.Restore => 1,
        UndoAction.Conflict => 1,
        UndoAction.Remove => 2,
        UndoAction.RemoveFolder => 3,  // last, once whatever was in it has gone
        _ => 4,
    };

    private static bool IsChange(UndoAction action) =>
        action is UndoAction.Move or UndoAction.Restore or UndoAction.Revert or UndoAction.Remove or UndoAction.RemoveFolder;

    private static UndoFileResult Skip(UndoPlanItem item, UndoAction action, string detail) =>
        new(item.Path, action, UndoOutcome.Skipped, detail);

    private static UndoFileResult Done(UndoPlanItem item, UndoAction action, string detail) =>
        new(item.Path, action, UndoOutcome.Done, detail);

    private static UndoFileResult Fail(UndoPlanItem item, UndoAction action, string detail) =>
        new(item.Path, action, UndoOutcome.Failed, detail);

    /// <summary>
    /// An "in use" refusal is a failure, since trying again can succeed once the file is closed;
    /// any other refusal is a skip.
    /// </summary>
    private static UndoFileResult Refuse(UndoPlanItem item, UndoAction action, string detail) =>
        new(item.Path, action,
            detail.StartsWith("In use", StringComparison.Ordinal) ? UndoOutcome.Failed : UndoOutcome.Skipped,
            detail);

    /// <summary>
    /// Runs a file operation, trying again for a moment while another program has the file open
    /// (Windows refuses then); other failures go straight to the caller.
    /// </summary>
    private static void Retry(Action operation)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (IOException ex) when (attempt < 5 && (ex.HResult & 0xFFFF) is 32 or 33)
            {
                Thread.Sleep(200 * attempt);
            }
        }
    }

    /// <summary>What to tell the person about an error, rather than the raw text.</summary>
    private static string Describe(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Access denied (read-only, or you don't have permission).",
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 or 1175 or 1176 or 1177
            => "In use by another program; left as it is.",
        _ => ex.Message,
    };
}
