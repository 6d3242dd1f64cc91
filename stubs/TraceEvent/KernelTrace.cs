// Stand-in for the members of Microsoft.Diagnostics.Tracing.TraceEvent (Windows kernel tracing,
// ETW) that the service's attribution calls. Windows has no equal here, so this takes the same
// facts from Linux: file changes with the pid that made them from fanotify (root only: a
// filesystem-wide mark, with each change named by its folder's handle and its own name), and
// process starts and stops, with parent and command line, from /proc and, as they happen, from the
// kernel's process connector (a netlink socket, root only). The service builds against
// this off Windows and against the real package on Windows.
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public enum TraceEventSessionOptions
    {
        Create = 1,
    }

    /// <summary>One kernel session: its events are raised on the thread that calls Source.Process().</summary>
    public sealed class TraceEventSession : IDisposable
    {
        public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            SessionName = sessionName;
        }

        public string SessionName { get; }
        public bool StopOnDispose { get; set; }
        public Tracing.ETWTraceEventSource Source { get; } = new();
        public int EventsLost => Source.EventsLost;

        /// <summary>Whether this process may trace the kernel: here, whether it runs as root.</summary>
        public static bool? IsElevated() => Environment.IsPrivilegedProcess;

        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags, KernelTraceEventParser.Keywords stackCapture)
        {
            Source.Open();
            return true;
        }

        public bool Stop(bool noThrow = false)
        {
            Source.Stop();
            return true;
        }

        public void Dispose() => Stop();
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    /// <summary>Reads fanotify, the process connector and /proc, and raises what it finds as the kernel parser's events.</summary>
    public sealed class ETWTraceEventSource
    {
        private const uint FanCloexec = 0x1, FanReportDfidName = 0xC00;
        private const uint FanMarkAdd = 0x1, FanMarkFilesystem = 0x100;
        private const ulong FanModify = 0x2, FanMovedFrom = 0x40, FanMovedTo = 0x80, FanCreate = 0x100,
            FanDelete = 0x200, FanQueueOverflow = 0x4000, FanOnDir = 0x40000000;
        private const byte InfoDfidName = 2;
        private const int OPath = 0x200000, ODirectory = 0x10000, PollIn = 1, AtFdCwd = -100;
        private const int ClockTicksPerSecond = 100; // USER_HZ, fixed for /proc on Linux
        private const int ConnectorFork = 1, ConnectorExec = 2, DontWait = 0x40;

        private readonly Dictionary<long, int> _mounts = []; // filesystem id -> an open folder on it
        private readonly Dictionary<int, ProcessTraceData> _known = [];  // pid -> what it runs
        private DateTime _bootUtc;
        private int _fd = -1;
        private int _processEvents = -1;
        private volatile bool _stopping;
        private long _renameKey;
        private readonly Dictionary<int, long> _pendingRename = [];

        public KernelTraceEventParser Kernel { get; } = new();
        public int EventsLost { get; private set; }

        internal void Open()
        {
            _fd = fanotify_init(FanCloexec | FanReportDfidName, 0);
            if (_fd < 0)
                throw new UnauthorizedAccessException("fanotify_init failed: " + Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));

            // Every real filesystem is marked, so a watched folder on any of them is seen.
            foreach (var line in File.ReadAllLines("/proc/self/mounts"))
            {
                var mountPoint = line.Split(' ')[1].Replace("\\040", " ");
                if (fanotify_mark(_fd, FanMarkAdd | FanMarkFilesystem,
                        FanCreate | FanModify | FanDelete | FanMovedFrom | FanMovedTo | FanOnDir, AtFdCwd, mountPoint) != 0)
                    continue;
                // open_by_handle_at takes a folder opened for reading, not an O_PATH one.
                if (FileSystemId(mountPoint) is { } id && !_mounts.ContainsKey(id))
                    _mounts[id] = open(mountPoint, ODirectory);
            }

            if (_mounts.Count == 0)
                throw new IOException("fanotify could not mark any filesystem.");
            OpenProcessEvents();
            var uptime = File.ReadAllText("/proc/uptime").Split(' ')[0];
            _bootUtc = DateTime.UtcNow - TimeSpan.FromSeconds(double.Parse(uptime, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Raises events until the session stops: first every running process, then what happens.</summary>
        public bool Process()
        {
            foreach (var pid in ProcessIds())
                if (ReadProcess(pid) is { } p)
                {
                    _known[pid] = p;
                    Kernel.RaiseDCStart(p);
                }

            var buffer = new byte[64 * 1024];
            var lastScan = DateTime.UtcNow;
            while (!_stopping)
            {
                var polls = new[] { new PollFd { Fd = _fd, Events = PollIn }, new PollFd { Fd = _processEvents, Events = PollIn } };
                var ready = poll_(polls, 2, 100) > 0;
                // Process starts first: a change read next may come from a child that only they tell of.
                int got;
                while (_processEvents >= 0 && (got = (int)recv(_processEvents, buffer, buffer.Length, DontWait)) > 0)
                    DispatchProcessEvent(buffer, got);
                if (ready && (polls[0].Revents & PollIn) != 0)
                {
                    var read = ReadEvents(buffer);
                    if (read <= 0)
                        break;
                    Dispatch(buffer, read);
                }

                // New processes are noticed within a tick, before most of them can exit.
                if (DateTime.UtcNow - lastScan >= TimeSpan.FromMilliseconds(100))
                {
                    ScanProcesses();
                    lastScan = DateTime.UtcNow;
                }
            }

            close(_fd);
            if (_processEvents >= 0)
                close(_processEvents);
            foreach (var mount in _mounts.Values)
                close(mount);
            return true;
        }

        internal void Stop()
        {
            _stopping = true;
        }

        /// <summary>
        /// Listens to the kernel's process connector, which tells of each fork and exec as it happens,
        /// so that a child living a moment (an agent's rm) is known before its change is read.
        /// Without it the /proc scan alone finds processes, and misses such children.
        /// </summary>
        private void OpenProcessEvents()
        {
            const int AfNetlink = 16, SockDgram = 2, NetlinkConnector = 11, ProcessIndex = 1, Listen = 1;
            var fd = socket(AfNetlink, SockDgram, NetlinkConnector);
            var address = new byte[12]; // sockaddr_nl: family, pad, port id (0: the kernel picks), groups
            BitConverter.GetBytes((ushort)AfNetlink).CopyTo(address, 0);
            BitConverter.GetBytes(ProcessIndex).CopyTo(address, 8);
            // nlmsghdr (length, type NLMSG_DONE, flags, seq, port), cn_msg (index, value, seq, ack,
            // length, flags), then the operation.
            var listen = new byte[40];
            BitConverter.GetBytes(listen.Length).CopyTo(listen, 0);
            BitConverter.GetBytes((ushort)3).CopyTo(listen, 4);
            BitConverter.GetBytes(ProcessIndex).CopyTo(listen, 16);
            BitConverter.GetBytes(ProcessIndex).CopyTo(listen, 20);
            BitConverter.GetBytes((ushort)4).CopyTo(listen, 32);
            BitConverter.GetBytes(Listen).CopyTo(listen, 36);
            if (fd >= 0 && bind(fd, address, address.Length) == 0 && send(fd, listen, listen.Length, 0) == listen.Length)
                _processEvents = fd;
            else if (fd >= 0)
                close(fd);
        }

        /// <summary>One process connector message: a new process, or a process that now runs another program.</summary>
        private void DispatchProcessEvent(byte[] buffer, int length)
        {
            // After nlmsghdr (16) and cn_msg (20): what, cpu, timestamp, then the event's pids.
            if (length < 68)
                return;
            var what = BitConverter.ToInt32(buffer, 36);
            if (what == ConnectorFork && BitConverter.ToInt32(buffer, 60) is var child && child == BitConverter.ToInt32(buffer, 64))
            {
                // A fork starts as a copy of its parent: the same program and command line until it execs.
                var parent = BitConverter.ToInt32(buffer, 56);
                if (_known.TryGetValue(parent, out var p))
                    Start(new ProcessTraceData { ProcessID = child, ParentID = parent, ImageFileName = p.ImageFileName, CommandLine = p.CommandLine, TimeStamp = DateTime.Now });
                else
                    EnsureKnown(child);
            }
            else if (what == ConnectorExec && ReadProcess(BitConverter.ToInt32(buffer, 56)) is { } exec)
            {
                // The same pid, now running another program; one gone already keeps its fork's.
                Start(exec);
            }
        }

        private void Start(ProcessTraceData data)
        {
            _known[data.ProcessID] = data;
            Kernel.ProcessStart?.Invoke(data);
        }

        private unsafe int ReadEvents(byte[] buffer)
        {
            fixed (byte* b = buffer)
                return (int)read(_fd, b, buffer.Length);
        }

        private void Dispatch(byte[] buffer, int length)
        {
            for (var at = 0; at + 24 <= length;)
            {
                var eventLength = BitConverter.ToInt32(buffer, at);
                var metadataLength = BitConverter.ToUInt16(buffer, at + 6);
                var mask = BitConverter.ToUInt64(buffer, at + 8);
                var pid = BitConverter.ToInt32(buffer, at + 20);
                if (eventLength <= 0)
                    break;
                if ((mask & FanQueueOverflow) != 0)
                    EventsLost++;
                else if (PathOf(buffer, at + metadataLength, at + eventLength) is { } path)
                    Raise(mask, pid, path);
                at += eventLength;
            }
        }

        private void Raise(ulong mask, int pid, string path)
        {
            EnsureKnown(pid);
            var data = new FileIOCreateTraceData
            {
                FileName = path,
                ProcessID = pid,
                TimeStamp = DateTime.Now,
                CreateDisposition = CreateDisposition.CREATE_NEW,
            };
            if ((mask & FanCreate) != 0)
                Kernel.FileIOCreate?.Invoke(data);
            if ((mask & FanModify) != 0)
                Kernel.FileIOWrite?.Invoke(data);
            if ((mask & FanDelete) != 0)
                Kernel.FileIODelete?.Invoke(data);
            if ((mask & FanMovedFrom) != 0)
            {
                // The new name comes as its own event; the key ties the two together.
                data.FileKey = (ulong)Interlocked.Increment(ref _renameKey);
                _pendingRename[pid] = (long)data.FileKey;
                Kernel.FileIORename?.Invoke(data);
            }
            if ((mask & FanMovedTo) != 0 && _pendingRename.Remove(pid, out var key))
            {
                data.FileKey = (ulong)key;
                Kernel.FileIOFileCreate?.Invoke(data);
            }
        }

        /// <summary>The changed entry's full path, from its folder's handle and its name.</summary>
        private unsafe string? PathOf(byte[] buffer, int at, int end)
        {
            while (at + 4 <= end)
            {
                var infoType = buffer[at];
                var infoLength = BitConverter.ToUInt16(buffer, at + 2);
                if (infoLength == 0)
                    return null;
                if (infoType == InfoDfidName)
                {
                    var fsid = BitConverter.ToInt64(buffer, at + 4);
                    var handle = at + 12;
                    var handleBytes = BitConverter.ToInt32(buffer, handle);
                    var nameStart = handle + 8 + handleBytes;
                    var nameEnd = Array.IndexOf(buffer, (byte)0, nameStart, at + infoLength - nameStart);
                    var name = Encoding.UTF8.GetString(buffer, nameStart, (nameEnd < 0 ? at + infoLength : nameEnd) - nameStart);
                    if (!_mounts.TryGetValue(fsid, out var mount))
                        return null;
                    int folder;
                    fixed (byte* h = &buffer[handle])
                        folder = open_by_handle_at(mount, h, OPath);
                    if (folder < 0)
                        return null;
                    try
                    {
                        var dir = ReadLink($"/proc/self/fd/{folder}");
                        return dir is null ? null : name is "." or "" ? dir : Path.Combine(dir, name);
                    }
                    finally
                    {
                        close(folder);
                    }
                }

                at += infoLength;
            }

            return null;
        }

        private void ScanProcesses()
        {
            var alive = new HashSet<int>(ProcessIds());
            foreach (var pid in _known.Keys.Where(p => !alive.Contains(p)).ToList())
            {
                _known.Remove(pid);
                Kernel.ProcessStop?.Invoke(new ProcessTraceData { ProcessID = pid, TimeStamp = DateTime.Now });
            }

            foreach (var pid in alive)
                EnsureKnown(pid);
        }

        /// <summary>Raises the start of a process not seen yet, after those of its unseen ancestors.</summary>
        private void EnsureKnown(int pid)
        {
            if (pid <= 0 || _known.ContainsKey(pid) || ReadProcess(pid) is not { } p)
                return;
            EnsureKnown(p.ParentID);
            Start(p);
        }

        private ProcessTraceData? ReadProcess(int pid)
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                var close = stat.LastIndexOf(')');
                var fields = stat[(close + 2)..].Split(' ');
                var startTicks = long.Parse(fields[19]);
                var commandLine = File.ReadAllText($"/proc/{pid}/cmdline").TrimEnd('\0').Replace('\0', ' ');
                var image = ReadLink($"/proc/{pid}/exe") is { } exe ? Path.GetFileName(exe) : stat[(stat.IndexOf('(') + 1)..close];
                var start = _bootUtc + TimeSpan.FromSeconds((double)startTicks / ClockTicksPerSecond);
                return new ProcessTraceData
                {
                    ProcessID = pid,
                    ParentID = int.Parse(fields[1]),
                    ImageFileName = image,
                    CommandLine = commandLine,
                    TimeStamp = start.ToLocalTime(),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                // Gone already, or not ours to read.
                return null;
            }
        }

        private static IEnumerable<int> ProcessIds() =>
            Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Select(n => int.TryParse(n, out var pid) ? pid : 0).Where(pid => pid > 0);

        private static unsafe string? ReadLink(string path)
        {
            var target = new byte[4096];
            fixed (byte* t = target)
            {
                var length = (int)readlink(path, t, target.Length);
                return length <= 0 ? null : Encoding.UTF8.GetString(target, 0, length);
            }
        }

        private static unsafe long? FileSystemId(string path)
        {
            var info = stackalloc byte[256];
            // struct statfs on 64-bit Linux: f_fsid follows seven 8-byte fields.
            return statfs(path, info) == 0 ? *(long*)(info + 56) : null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int fanotify_init(uint flags, uint eventFileFlags);

        [DllImport("libc", SetLastError = true)]
        private static extern int fanotify_mark(int fd, uint flags, ulong mask, int dirfd, string path);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe int open_by_handle_at(int mountFd, byte* handle, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe nint read(int fd, byte* buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe nint readlink(string path, byte* buffer, nint size);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe int statfs(string path, byte* buffer);

        [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
        private static extern int poll_([In, Out] PollFd[] fds, nuint count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern int socket(int domain, int type, int protocol);

        [DllImport("libc", SetLastError = true)]
        private static extern int bind(int fd, byte[] address, int length);

        [DllImport("libc", SetLastError = true)]
        private static extern nint send(int fd, byte[] buffer, nint length, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern nint recv(int fd, byte[] buffer, nint length, int flags);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    /// <summary>The kernel's events, as the service subscribes to them.</summary>
    public sealed class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords
        {
            None = 0,
            Process = 1,
            Thread = 2,
            DiskIO = 4,
            DiskFileIO = 8,
            FileIO = 16,
            FileIOInit = 32,
        }

        public Action<ProcessTraceData>? ProcessStart;
        public Action<ProcessTraceData>? ProcessDCStart;
        public Action<ProcessTraceData>? ProcessStop;
        public Action<FileIOCreateTraceData>? FileIOCreate;
        public Action<FileIOTraceData>? FileIOWrite;
        public Action<FileIOTraceData>? FileIODelete;
        public Action<FileIOTraceData>? FileIORename;
        public Action<FileIOTraceData>? FileIOFileCreate;
        // Windows reports these too; nothing here produces them.
        public Action<FileIOTraceData>? FileIOSetInfo;
        public Action<FileIOTraceData>? FileIOFlush;
        public Action<FileIOTraceData>? FileIOName;
        public Action<FileIOTraceData>? FileIOFileDelete;
        public Action<FileIOTraceData>? FileIOMapFile;
        public Action<FileIOTraceData>? DiskIOWrite;

        internal void RaiseDCStart(ProcessTraceData data) => ProcessDCStart?.Invoke(data);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public enum CreateDisposition
    {
        CREATE_NEW = 1,
        OPEN_EXISTING = 3,
    }

    public sealed class ProcessTraceData
    {
        public int ProcessID { get; init; }
        public int ParentID { get; init; }
        public string ImageFileName { get; init; } = "";
        public string CommandLine { get; init; } = "";
        public DateTime TimeStamp { get; init; }
    }

    /// <summary>One file operation: which file, by which process, when.</summary>
    public class FileIOTraceData
    {
        public string FileName { get; init; } = "";
        public int ProcessID { get; init; }
        public DateTime TimeStamp { get; init; }
        public ulong FileKey { get; set; }
        public ulong FileObject { get; init; }
        public int InfoClass { get; init; }
        public string EventName { get; init; } = "";
    }

    public sealed class FileIOCreateTraceData : FileIOTraceData
    {
        public CreateDisposition CreateDisposition { get; init; }
        public int CreateOptions { get; init; }
    }
}
