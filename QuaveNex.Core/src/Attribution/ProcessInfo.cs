using System.Collections.Concurrent;
using QuaveNex.Models;

namespace QuaveNex.Attribution;

public sealed class ProcessInfo
{
    public required int Pid { get; init; }
    public required int ParentPid { get; init; }
    public required string Image { get; init; }
    public required string CommandLine { get; init; }

    // Full process lifetime in the kernel process clock. A reused PID has a different StartUtc.
    public DateTime? StartUtc { get; init; }
    public DateTime? ExitedUtc { get; set; }
}

public sealed record FileAttribution(int ProcessId, string ProcessName, string ProcessChain, string? AgentName = null,
    bool EditorAmbiguous = false, string? AgentSessionKey = null)
{
    /// <summary>
    /// Placeholder used when nothing is known about the process beyond its id.
    /// </summary>
    public static FileAttribution Unknown(int pid) => new(pid, $"pid {pid}", $"pid {pid} (unknown)", null, false, null);
}
