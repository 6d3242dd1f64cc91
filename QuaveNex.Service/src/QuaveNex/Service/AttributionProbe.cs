/*
 * Traces file activity two ways at once and prints both side by side so they can be compared. One
 * source is a kernel ETW session that reports file and disk events for each process. The other is
 * a FileSystemWatcher, which reports changes without a process. Both feed Record, which counts
 * every matching event by source and kind and keeps a time-stamped line for the first 400 or so,
 * while Context adds markers naming the action in progress. Run starts the session and its reader
 * thread, then the watcher, waits, performs the actions, stops both, and only then sorts and
 * prints what was collected.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace QuaveNex.Service;

/// <summary>
///     Runs a temporary ETW kernel session (process, file I/O and disk I/O events) and a
///     FileSystemWatcher side by side and lists what each of them reports. Self-driven mode
///     makes every kind of file change in a scratch folder; with a filter it watches the
///     Windows event log folder while PowerShell is started a few times.
/// </summary>
public static class AttributionProbe
{
    /// <summary>
    /// Name of the scratch folder under the temp directory. It is also the default filter, so in
    /// self-driven mode only paths containing it are recorded.
    /// </summary>
    private const string OwnFolderName = "QuaveNexProbe";

    /// <summary>
    ///     Runs the probe and writes its report to <paramref name="resultFile"/> if given.
    ///     Returns a process exit code: 0 after a full run, 2 if it couldn't start.
    /// </summary>
    public static int Run(string? resultFile, string? filter)
    {
        // A null filter selects self-driven mode. Any given filter instead points the watcher at
        // the event log folder, as the watcher setup below shows.
        var selfDriven = filter is null;
        filter ??= OwnFolderName;
        // Handlers run on the ETW reader thread and on watcher callback threads at the same time,
        // hence the concurrent collections. The lines list is only touched by Line, which is
        // called from the thread running Run.
        var entries = new ConcurrentBag<(DateTime Time, string Line)>();
        var counts = new ConcurrentDictionary<string, int>();
        var lines = new List<string>();

        void Line(string line)
        {
            Console.WriteLine(line);
            lines.Add(line);
        }

        // Case-insensitive substring test against the filter. Null or empty names never match,
        // which is why nameless writes are tallied separately below.
        bool Wanted(string? name) =>
            !string.IsNullOrEmpty(name) && name!.Contains(filter, StringComparison.OrdinalIgnoreCase);

        string ShortName(string? file)
        {
            if (file is null)
            {
                return "";
            }

            // Outside self-driven mode, or for paths not under the scratch folder, only the bare
            // file name is shown.
            if (!selfDriven || !file.Contains(OwnFolderName))
            {
                return Path.GetFileName(file);
            }

            var idx = file.IndexOf(OwnFolderName, StringComparison.OrdinalIgnoreCase);
            // Keeps the part after the scratch folder name, e.g.
            // "...\QuaveNexProbe\cmd-dir\moved.txt" becomes "\cmd-dir\moved.txt", so
            // subfolders stay visible.
            return file[(idx + OwnFolderName.Length)..];
        }

        void Record(string source, string kind, int pid, string? file, DateTime time)
        {
            // Every matching event is counted even after the listing is full, so the totals stay
            // complete. The key pads the source to four characters, e.g. "ETW  Write" or "FSW
            // Created".
            counts.AddOrUpdate($"{source,-4} {kind}", 1, (_, n) => n + 1);
            // Caps the listing near 400 entries so a busy filter can't flood the report. Context
            // markers are added without this limit.
            if (entries.Count < 400)
            {
                entries.Add((time, $"{source,-4} {kind,-44} pid {pid,-6} {ShortName(file)}"));
            }
        }

        // A marker stamped with local time, so after sorting it lands just before the events that
        // the following action caused.
        void Context(string text) => entries.Add((DateTime.Now, "---- " + text));

        Line($"QuaveNex attribution probe  {DateTime.Now:yyyy-MM-dd HH:mm:ss}" +
             $"  filter \"{filter}\"  (this program is pid {Environment.ProcessId})");
        // IsElevated returns a nullable bool, so both false and an unknown answer end the run with
        // exit code 2 before any folder or session is created.
        var isAdmin = TraceEventSession.IsElevated();
        if (isAdmin != true)
        {
            Line("  FAIL  kernel tracing needs administrator rights");
            Save(resultFile, lines);
            return 2;
        }

        var dir = Path.Combine(Path.GetTempPath(), OwnFolderName);
        // Recreates the scratch folder empty so that steps which fail when their target exists,
        // such as FileMode.CreateNew and File.Copy, behave the same on every run.
        if (selfDriven)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }

            Directory.CreateDirectory(dir);
        }

        // StopOnDispose makes the using declaration stop the kernel session even if Run leaves
        // early with an exception.
        using var session = new TraceEventSession("QuaveNex-AttributionProbe",
            TraceEventSessionOptions.Create) { StopOnDispose = true };

        const KernelTraceEventParser.Keywords keywords = KernelTraceEventParser.Keywords.Process |
                                                         KernelTraceEventParser.Keywords.DiskIO |
                                                         KernelTraceEventParser.Keywords.DiskFileIO |
                                                         KernelTraceEventParser.Keywords.FileIO |
                                                         KernelTraceEventParser.Keywords.FileIOInit;
        // The second argument selects stack capture; None records no call stacks.
        session.EnableKernelProvider(keywords, KernelTraceEventParser.Keywords.None);
        var kernel = session.Source.Kernel;

        // Writes with an empty file name can't pass the filter, so these tallies show how many
        // were seen. Interlocked is used because the reader thread updates them.
        long systemWritesWithoutName = 0, diskWritesWithoutName = 0;

        // Each kernel handler records only events whose path passes the filter, tagged with the
        // issuing process id and the event's time stamp.
        kernel.FileIOCreate += data =>
        {
            if (Wanted(data.FileName))
            {
                // Shows the create disposition and the create options as eight upper-case hex
                // digits.
                Record("ETW", $"Create {data.CreateDisposition} options 0x{(int)data.CreateOptions:X8}",
                       data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOWrite += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "Write", data.ProcessID, data.FileName, data.TimeStamp);
            }
            else if (string.IsNullOrEmpty(data.FileName) && data.ProcessID is 0 or 4)
            {
                // Counts only nameless writes from pid 0 or 4; the final report lists them as
                // writes by System.
                Interlocked.Increment(ref systemWritesWithoutName);
            }
        };
        kernel.FileIOSetInfo += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", $"SetInfo class {data.InfoClass}", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOFlush += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "Flush", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIODelete += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "Delete", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIORename += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "Rename", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOName += data =>
        {
            if (Wanted(data.FileName))
            {
                // The event name is part of the kind, so the different name-event variants stay
                // apart in the totals.
                Record("ETW", "Name (" + data.EventName + ")", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOFileCreate += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "FileCreate (name)", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOFileDelete += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "FileDelete (name)", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.FileIOMapFile += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "MapFile", data.ProcessID, data.FileName, data.TimeStamp);
            }
        };
        kernel.DiskIOWrite += data =>
        {
            if (Wanted(data.FileName))
            {
                Record("ETW", "DiskWrite", data.ProcessID, data.FileName, data.TimeStamp);
            }
            else if (string.IsNullOrEmpty(data.FileName))
            {
                Interlocked.Increment(ref diskWritesWithoutName);
            }
        };

        // Process() blocks, delivering events until the session stops. Running it on a background
        // thread leaves the main thread free to drive the actions and doesn't keep the process
        // alive.
        var reader = new Thread(() => session.Source.Process()) { IsBackground = true };
        reader.Start();

        // The watcher covers the scratch folder in self-driven mode and the event log folder
        // otherwise. 65536 is the largest internal buffer the watcher accepts.
        using var watcher = new FileSystemWatcher(selfDriven ? dir : @"C:\Windows\System32\winevt\Logs")
        {
            IncludeSubdirectories = true,
            InternalBufferSize = 65536,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        // Watcher events carry no process, so they are recorded with pid 0 and the current local
        // time instead of an event time stamp.
        watcher.Changed += (_, e) =>
        {
            if (Wanted(e.FullPath))
            {
                Record("FSW", "Modified", 0, e.FullPath, DateTime.Now);
            }
        };
        watcher.Created += (_, e) =>
        {
            if (Wanted(e.FullPath))
            {
                Record("FSW", "Created", 0, e.FullPath, DateTime.Now);
            }
        };
        watcher.Deleted += (_, e) =>
        {
            if (Wanted(e.FullPath))
            {
                Record("FSW", "Deleted", 0, e.FullPath, DateTime.Now);
            }
        };
        watcher.Renamed += (_, e) =>
        {
            if (Wanted(e.FullPath))
            {
                // A rename puts the old file name into the kind, so each distinct old name becomes
                // its own line in the totals.
                Record("FSW", "Renamed from " + Path.GetFileName(e.OldFullPath),
                       0, e.FullPath, DateTime.Now);
            }
        };
        watcher.EnableRaisingEvents = true;
        Thread.Sleep(3000); // let the session source start pumping

        if (selfDriven)
        {
            string Dir(string name) => Path.Combine(dir, name);
            // Marks the step, runs it, and logs any failure as a context line instead of stopping
            // the run. The 700 ms pause spaces the steps apart in time so their events sort under
            // their own marker.
            void WhatItDid(string what, Action action)
            {
                Context(what);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Context("     failed: " + ex.GetType().Name + ": " + ex.Message);
                }

                Thread.Sleep(700);
            }

            WhatItDid("folder: Directory.CreateDirectory", () => Directory.CreateDirectory(Dir("net-dir")));
            WhatItDid("folder: cmd mkdir", () => Cmd("mkdir \"" + Dir("cmd-dir") + "\""));
            WhatItDid("file: File.WriteAllText (create or overwrite)", () => File.WriteAllText(Dir("create.txt"), "one"));
            WhatItDid("file: FileMode.CreateNew", () =>
            {
                using var stream = new FileStream(Dir("createnew.txt"), FileMode.CreateNew);
                stream.WriteByte(1);
            });
            WhatItDid("file: FileMode.OpenOrCreate", () =>
            {
                using var stream = new FileStream(Dir("openorcreate.txt"), FileMode.OpenOrCreate);
                stream.WriteByte(1);
            });
            WhatItDid("file: created empty, nothing written", () => File.Create(Dir("empty.txt")).Dispose());
            WhatItDid("file: opened for reading only (must NOT count as a change)", () => File.ReadAllText(Dir("create.txt")));
            WhatItDid("file: cmd echo >", () => Cmd("echo two> \"" + Dir("cmd-echo.txt") + "\""));
            WhatItDid("file: File.Copy", () => File.Copy(Dir("create.txt"), Dir("copy.txt")));
            // mklink /H needs create.txt to exist, and later steps rely on net-dir, cmd-dir and
            // copy.txt from earlier ones, so the order of these steps matters.
            WhatItDid("hard link: cmd mklink /H", () => Cmd($"mklink /H \"{Dir("hardlink.txt")}\" \"{Dir("create.txt")}\""));
            WhatItDid("folder: move (rename)", () => Directory.Move(Dir("net-dir"), Dir("moved-dir")));
            WhatItDid("file: move into a subfolder", () => File.Move(Dir("copy.txt"), Path.Combine(Dir("cmd-dir"), "moved.txt")));
            WhatItDid("file: delete", () => File.Delete(Dir("createnew.txt")));
            // A non-recursive delete succeeds only while moved-dir is empty; otherwise WhatItDid
            // logs the failure.
            WhatItDid("folder: delete", () => Directory.Delete(Dir("moved-dir")));
            Thread.Sleep(4000); // let the watcher and the ETW reader catch up
        }
        else
        {
            Line("  (starting PowerShell three times, which Windows records in its event logs)");
            for (var i = 0; i < 3; i++)
            {
                // After each run exits there is a 4 second wait, and 15 more seconds follow the
                // loop, giving about 27 seconds of watching beyond the runs themselves.
                var info = new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"exit\"") { UseShellExecute = false, CreateNoWindow = true };
                using var proc = Process.Start(info);
                proc?.WaitForExit();
                Thread.Sleep(4000);
            }

            Thread.Sleep(15000);
        }

        watcher.EnableRaisingEvents = false;
        // The lost-event count is read while the session is still active. Stopping the session
        // then ends Process() on the reader thread, and Join waits at most five seconds for it.
        var eventsLost = session.EventsLost;
        session.Stop(noThrow: false);
        reader.Join(TimeSpan.FromSeconds(5));

        // Sorting by time merges kernel, watcher and context entries into one timeline. Entries
        // are printed only now, after tracing has been stopped.
        foreach (var e in entries.OrderBy(e => e.Time))
        {
            Line($"  {e.Time:HH:mm:ss.fff}  {e.Line}");
        }

        Line("");
        Line("  Totals by kind:");
        foreach (var kind in counts.OrderBy(p => p.Key))
        {
            Line($"    {kind.Value,6}  {kind.Key}");
        }

        Line($"  writes by System with no file name: FileIO {systemWritesWithoutName:N0}, disk {diskWritesWithoutName:N0}; kernel events lost {eventsLost:N0}");

        // The report is saved before the scratch folder is removed. Cleanup errors from files
        // still in use are ignored, so the run still returns 0.
        Save(resultFile, lines);
        if (selfDriven)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return 0;
    }

    private static void Save(string? resultFile, IEnumerable<string> lines)
    {
        // Writes nothing when no result file was given; the report has already gone to the console
        // line by line.
        if (resultFile is not null)
        {
            File.WriteAllLines(resultFile, lines);
        }
    }

    /// <summary>Runs <paramref name="command"/> through cmd.exe without a window and waits for it.</summary>
    internal static void Cmd(string command)
    {
        // /d skips cmd's AutoRun commands, and /c runs the one command and then exits. Quoting
        // paths is left to the caller, as the call sites do.
        var info = new ProcessStartInfo("cmd.exe", "/d /c " + command) { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(info);
        process?.WaitForExit();
    }
}
