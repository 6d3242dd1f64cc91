using QuaveNex.Snapshots;

namespace QuaveNex.Ipc;

/// <summary>
/// The service's side of every pipe command: CommandServer checks the request and who sent it,
/// then hands the work to this. <c>userName</c> is the client's account, for the journal.
/// </summary>
public interface IServiceCommandHandler
{
    ServiceStatus GetStatus();
    void Pause(string userName);
    void Resume(string userName);
    void Reload(string userName);
    void RestartPipeline(string userName);

    /// <summary>Null when the session is unknown.</summary>
    UndoPlan? PlanUndo(long sessionId);

    void ClearSnapshots(string userName);

    /// <summary>A stored copy of the file with that hash, or null when there is none.</summary>
    byte[]? ReadCopy(string path, string hash);

    /// <summary>Null when snapshots aren't running.</summary>
    PreEditOutcome? PreEdit(string path, string? agent);
}
