using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveNex.Ipc;

/// <summary>
/// The GUI and the background service exchange one JSON object per line over a
/// local named pipe. The pipe is the only control path into the service, so it
/// is opened to every local user (see the ACL in <see cref="CommandServer"/>)
/// but never to the network, and only ever connected to the local machine.
/// </summary>
public static class ServiceProtocol
{
    /// <summary>Default pipe name; overridden by <see cref="PipeNameOverrideVariable"/>.</summary>
    public const string DefaultPipeName = "QuaveNex";

    /// <summary>
    /// Environment variable that overrides the pipe name, for both the service
    /// and its client.
    /// </summary>
    public const string PipeNameOverrideVariable = "QUAVENEX_PIPE";

    /// <summary>The name the service is installed under.</summary>
    public const string ServiceName = "QuaveNexMonitor";

    /// <summary>
    /// Longest request line the service will read. This keeps a broken client
    /// from growing memory without bound while the service waits for a line.
    /// </summary>
    public const int MaxRequestLength = 4096;

    /// <summary>Bytes of a stored copy returned in one reply.</summary>
    public const int CopyChunkBytes = 1_048_576;

    /// <summary>
    /// The pipe this process uses: the override variable when it is set,
    /// otherwise <see cref="DefaultPipeName"/>.
    /// </summary>
    public static string PipeName
    {
        get
        {
            // The variable is read on every access, not cached. The service and the client each
            // resolve it in their own environment, and they meet only if both see the same value.
            string? value = Environment.GetEnvironmentVariable(PipeNameOverrideVariable);
            // An empty value counts as unset.
            return string.IsNullOrEmpty(value) ? DefaultPipeName : value;
        }
    }

    /// <summary>
    /// Both ends use these options. A request such as new ServiceRequest("status") travels as
    /// {"command":"status"}, with its null fields left out. Incoming names must be camelCase as
    /// well, since matching is not case-insensitive. Enums travel as their names, not numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// Commands a client can send. Anything else is refused with an explanation,
/// so a newer client learns that the service can't do what it asked.
/// </summary>
public static class ServiceCommands
{
    /// <summary>Report the current state.</summary>
    public const string Status = "status";

    /// <summary>
    /// Stop observing but keep running. The service passes the calling user's
    /// name, taken from the pipe, to the handler.
    /// </summary>
    public const string Pause = "pause";

    /// <summary>Resume observing after a pause.</summary>
    public const string Resume = "resume";

    /// <summary>Reload the settings.</summary>
    public const string Reload = "reload";

    /// <summary>Restart the pipeline.</summary>
    public const string RestartPipeline = "restart-pipeline";

    /// <summary>
    /// Computes an undo plan for one session without carrying it out.
    /// </summary>
    public const string PlanUndo = "plan-undo";

    /// <summary>
    /// Reads one chunk of a stored copy, starting at <c>offset</c>. The data is
    /// base64 and the copy's total length comes back with it. The copy is
    /// rejected when the client could not open the file's folder.
    /// </summary>
    public const string ReadCopy = "read-copy";

    /// <summary>Clears the snapshot history.</summary>
    public const string ClearSnapshots = "clear-snapshots";

    /// <summary>
    /// Makes sure a change being written soon has stored copies, each tagged with
    /// the agent that will make it.
    /// </summary>
    public const string PreEdit = "pre-edit";

    /// <summary>
    /// Every command this build can do.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Status, Pause, Resume, Reload, RestartPipeline, PlanUndo, ReadCopy, ClearSnapshots, PreEdit,
    };
}

/// <summary>
/// One command from a client. <paramref name="Command"/> comes from
/// <see cref="ServiceCommands"/>; unknown commands are refused, not guessed at.
/// <paramref name="SessionId"/> travels only with <see cref="ServiceCommands.PlanUndo"/>.
/// </summary>
public sealed record ServiceRequest(
    string Command,
    long? SessionId = null,
    string? Path = null,
    string? Hash = null,
    long? Offset = null,
    string? Agent = null);
