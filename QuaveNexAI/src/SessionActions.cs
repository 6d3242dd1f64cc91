using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Ipc;
using QuaveNex.Snapshots;

namespace QuaveNex;

/// <summary>
/// The session dialog's file buttons and its move button. The undo plan comes from the
/// service; the moves run here, reading the service's copies.
/// </summary>
internal static class SessionActions
{
    /// <summary>Open the dialog that moves a session's files, in either direction.</summary>
    public static async Task RunAsync(Form owner, AgentSessionSummary session, bool reverse)
    {
        if (!reverse)
        {
            await UndoAsync(owner, session);
        }
        else
        {
            // Reversing applies to the session's most recent undo run; if the session has never
            // been undone, nothing happens.
            var latest = DatabaseManager.Instance.GetLatestUndoRun(session.Id);
            if (latest != null)
            {
                await ReverseAsync(owner, session, latest.Id);
            }
        }
    }

    /// <summary>
    /// Undo the session, as presented: ask the service for the plan, let the person decide
    /// file by file, and, unless they cancel, do it and put up the result.
    /// </summary>
    public static async Task UndoAsync(Form owner, AgentSessionSummary session)
    {
        using var service = new ServiceClient(connectTimeoutMilliseconds: 2000, autoStartService: true);

        // The service builds the plan: what undo writes back and what it removes.
        var response = await Task.Run(() => service.PlanUndo(session.Id));

        // The caller may have set the wait cursor; it is cleared before any dialog goes up.
        owner.UseWaitCursor = false;

        if (response == null)
        {
            // No service, nothing to ask it anything, and nowhere else holds the snapshots.
            MessageBox.Show(owner,
                "Undo needs the QuaveNexAI Monitor service, which keeps the snapshots, and it isn't running. " +
                "Start it from the File menu, then try again.",
                "Undo Session", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!response.Ok || response.Plan == null)
        {
            MessageBox.Show(owner,
                response.Error ?? "There is nothing to undo for this session.",
                "Undo Session", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var description = SessionsForm.Describe(session);
        // The same client stays open through the preview and the run, since both read the
        // service's copies through it.
        using var preview = new UndoPreviewForm(response.Plan, description, (folder, path) => service.ReadCopy(folder, path));
        if (preview.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }

        owner.UseWaitCursor = true;

        var runner = new UndoRunner(DatabaseManager.Instance, (folder, path) => service.ReadCopy(folder, path));
        UndoRunResult result;
        try
        {
            // The person's choices from the preview decide which files are kept and which are
            // forced.
            result = await Task.Run(() => runner.Run(response.Plan, preview.Keep, preview.Force, Environment.UserName));
        }
        catch (Exception exception)
        {
            owner.UseWaitCursor = false;
            // The runner records each step as it goes, so a second undo of the session picks up
            // where this one stopped.
            MessageBox.Show(owner, "The undo stopped part way: " + exception.Message
                + "\n\nWhat it did is recorded; undo the session again to finish it.",
                "Undo Session", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        owner.UseWaitCursor = false;

        await ShowResultAsync(owner, session, result, description, isUndoOfUndo: false, service);
    }

    /// <summary>
    /// Put back the files an undo changed, as the session left them, using the service's
    /// copies of what the undo moved away.
    /// </summary>
    public static async Task ReverseAsync(Form owner, AgentSessionSummary session, long runId)
    {
        owner.UseWaitCursor = false;

        var description = SessionsForm.Describe(session);
        if (MessageBox.Show(owner,
            "Put back the files this undo changed, as " + session.Agent + " left them?\n\n" + description,
            "Undo This Undo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }

        using var service = new ServiceClient(connectTimeoutMilliseconds: 2000, autoStartService: true);

        owner.UseWaitCursor = true;

        UndoRunResult result;
        try
        {
            var runner = new UndoRunner(DatabaseManager.Instance, (folder, path) => service.ReadCopy(folder, path));
            result = await Task.Run(() => runner.Reverse(runId, Environment.UserName));
        }
        catch (Exception exception)
        {
            owner.UseWaitCursor = false;
            MessageBox.Show(owner, "Couldn't undo the undo: " + exception.Message,
                "Undo This Undo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        owner.UseWaitCursor = false;
        await ShowResultAsync(owner, session, result, description, isUndoOfUndo: true, service);
    }

    /// <summary>
    /// Put up the result of an undo or of an undo of an undo. Reversing is offered only for
    /// the session's undos: an undo of an undo is never undone.
    /// </summary>
    private static async Task ShowResultAsync(
        Form owner, AgentSessionSummary session, UndoRunResult result,
        string description, bool isUndoOfUndo, ServiceClient service)
    {
        bool undoTheUndo;
        // The reversal button appears only for a plain undo; an undo of an undo is shown without
        // it, so the chain stops after one reversal.
        using (var dialog = new UndoResultForm(result, description, canUndoThisUndo: !isUndoOfUndo, isUndoOfUndo: isUndoOfUndo))
        {
            dialog.ShowDialog(owner);
            undoTheUndo = dialog.UndoThisUndoRequested;
        }

        if (!undoTheUndo)
        {
            return;
        }

        owner.UseWaitCursor = true;

        UndoRunResult reversed;
        try
        {
            reversed = await Task.Run(() =>
            {
                var runner = new UndoRunner(DatabaseManager.Instance, (folder, path) => service.ReadCopy(folder, path));
                // The reversal targets the run just shown, identified by result.RunId, not the
                // session's latest run.
                return runner.Reverse(result.RunId, Environment.UserName);
            });
        }
        catch (Exception exception)
        {
            // As in ReverseAsync: the failure is shown, and the wait cursor doesn't stay on.
            owner.UseWaitCursor = false;
            MessageBox.Show(owner, "Couldn't undo the undo: " + exception.Message,
                "Undo This Undo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        owner.UseWaitCursor = false;
        await ShowResultAsync(owner, session, reversed, description, isUndoOfUndo: true, service);
    }

    /// <summary>
    /// Put up a file's three versions as a text comparison, fetching the earlier versions
    /// from the service.
    /// </summary>
    public static async Task CompareAsync(Form owner, SessionFile file)
    {
        var db = DatabaseManager.Instance;

        owner.UseWaitCursor = true;

        (CompareSide before, CompareSide after, CompareSide now) data;
        try
        {
            data = await Task.Run(() =>
            {
                using var client = new ServiceClient(connectTimeoutMilliseconds: 2000, autoStartService: true);

                CompareSide before;
                if (file.Outcome != SessionFileOutcome.Created)
                {
                    before = CompareSide.FromVersion(
                        "Before the session",
                        db.GetFileVersionBefore(file.RenamedFrom ?? file.Path, file.FirstUtc),
                        (folder, path) => client.ReadCopy(folder, path));
                }
                else
                {
                    // Created by the session: there was no before to read.
                    before = new CompareSide("Before the session", "", "The session created this file.");
                }

                var after = file.Outcome == SessionFileOutcome.Deleted
                    ? new CompareSide("After the session", "", "The session deleted this file (or renamed it away).")
                    : CompareSide.FromVersion(
                        "After the session",
                        db.GetFileVersionBefore(file.Path, file.LastUtc.AddSeconds(1)),
                        (folder, path) => client.ReadCopy(folder, path));

                // The current file is read from disk, not from the service, so this side reflects
                // any edits made since the session.
                return (before, after, CompareSide.FromDisk("The file now", file.Path));
            });
        }
        finally
        {
            owner.UseWaitCursor = false;
        }

        using var form = new CompareForm(file.Path, data.before, new[] { data.after, data.now });
        form.ShowDialog(owner);
    }

    /// <summary>Edit the session dialog's note; empty removes it.</summary>
    public static bool EditNote(IWin32Window owner, AgentSessionSummary session)
    {
        using var dialog = new SessionNoteForm(SessionsForm.Describe(session), session.Note);
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }

        try
        {
            DatabaseManager.Instance.SetAgentSessionNote(session.Id, dialog.Note);
        }
        catch (Exception exception)
        {
            MessageBox.Show(owner, "Couldn't save the note: " + exception.Message,
                "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        return true;
    }

    public static void Copy(IWin32Window owner, AgentSessionSummary session, IEnumerable<SessionFile> files)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine(SessionsForm.Describe(session));
        text.AppendLine(SessionsForm.FormatCounts(session));
        var note = session.Note;
        // A removed note is null and gets no line; the copy still has a blank line before the file
        // list.
        if (note != null)
        {
            text.AppendLine("Note: " + note);
        }

        text.AppendLine();
        foreach (var file in files)
        {
            text.AppendLine(FormatOutcome(file) + "\t" + file.Path + "\t" + string.Join(", ", file.Programs));
        }

        try
        {
            Clipboard.SetText(text.ToString());
        }
        catch (Exception exception)
        {
            MessageBox.Show(owner, "Couldn't copy to the clipboard: " + exception.Message,
                "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// What happened to a file, in a word: the list column and the Copy dialog's text both show it.
    /// </summary>
    public static string FormatOutcome(SessionFile file) => file.Outcome switch
    {
        SessionFileOutcome.Created => "Created",
        SessionFileOutcome.Deleted => "Deleted",
        SessionFileOutcome.Temporary => "Temporary",
        _ => file.RenamedFrom != null ? "Renamed from " + Path.GetFileName(file.RenamedFrom) : "Changed"
    };

    public static string RelativeFolder(string path, string? sessionFolder)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        if (sessionFolder == null)
        {
            return folder;
        }

        // The session folder itself is shown as an empty relative folder.
        if (string.Equals(folder, sessionFolder, StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        // The trailing backslash is normalised so that C:\a does not match C:\ab. For example,
        // C:\a\b\c under C:\a gives b\c; a folder outside the session folder is returned whole.
        var prefix = sessionFolder.TrimEnd('\\') + @"\";
        return folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? folder[prefix.Length..] : folder;
    }
}
