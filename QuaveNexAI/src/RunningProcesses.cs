using System.Diagnostics;
using System.Runtime.InteropServices;
using QuaveNex.Attribution;

namespace QuaveNex;

/// <summary>
/// The process list behind attribution: everything running now, with each process's command
/// line read through NtQueryInformationProcess. The command line is what distinguishes one
/// claude.exe from the next, and one Python from another.
///
/// OpenProcess fails for the anti-virus's and the kernel's own processes, and for other
/// users' elevated ones; those are skipped.
/// </summary>
internal static class RunningProcesses
{
    private const int ProcessCommandLineInformation = 60;
    /// <summary>
    /// Limited query rights are enough for the command line and are granted for more processes than
    /// full query rights.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int StatusInfoLengthMismatch = unchecked((int) 0xC0000004);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint process, int infoClass, nint buffer, int length, out int returnLength);

    /// <summary>
    /// The process list as the service's attribution pass needs it. Parent id is recorded as
    /// zero.
    /// </summary>
    public static List<ProcessInfo> Snapshot()
    {
        var all = new List<ProcessInfo>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process holds a handle; disposing inside the loop releases it even when the
            // entry is skipped or throws.
            using (process)
            {
                try
                {
                    // Off Windows there is no kernel32 or ntdll: the kernel keeps each command line
                    // in /proc, its arguments ended by NULs.
                    var arguments = OperatingSystem.IsWindows() ? null : File.ReadAllText($"/proc/{process.Id}/cmdline").TrimEnd('\0').Split('\0');
                    var commandLine = arguments == null ? ReadCommandLine(process.Id) : string.Join(" ", arguments);
                    if (commandLine == null)
                    {
                        continue;
                    }

                    all.Add(new ProcessInfo
                    {
                        Pid = process.Id,
                        ParentPid = 0,
                        // Off Windows the name is that of the file the command line starts: Mono's
                        // ProcessName isn't it, so adding ".exe" misnamed the program.
                        Image = arguments == null ? process.ProcessName + ".exe" : Path.GetFileName(arguments[0]),
                        CommandLine = commandLine
                    });
                }
                catch (Exception)
                {
                    // The process can exit between the listing and the query.
                }
            }
        }

        return all;
    }

    private static string? ReadCommandLine(int pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // Zero means access was refused or the process is gone; returning null makes Snapshot
        // leave it out of the list.
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            int needed;
            // The first call passes no buffer so the status reports the size needed; any other
            // answer, or a size of zero, leaves nothing to read and the process is skipped.
            if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, IntPtr.Zero, 0, out needed) != StatusInfoLengthMismatch
                || needed <= 0)
            {
                return null;
            }

            // The block holds both the UNICODE_STRING header and the text it points to, so it must
            // stay allocated until PtrToStringUni has copied the text out.
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                int status = NtQueryInformationProcess(handle, ProcessCommandLineInformation, buffer, needed, out _);
                if (status != 0)
                {
                    return null;
                }

                // The structure leads its own data: a UNICODE_STRING is length, maximum length,
                // then a buffer pointer. The text lies inside the block we asked for.
                var length = (ushort) Marshal.ReadInt16(buffer);
                // The buffer pointer sits after the two ushort lengths, padded to pointer
                // alignment, so it is read at IntPtr.Size rather than at offset 4.
                var data = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                // Length is in bytes and the text is UTF-16, so halving gives characters: a length
                // of 40 reads 20. The text need not end in a null, so the length is passed
                // explicitly.
                return data == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(data, length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
