// Stand-in for Windows' cmd.exe, for the service's diagnostic modes (--attribution-selftest,
// --undo-selftest, --attribution-bench, --attribution-probe). They start their scripted agents as
// `cmd.exe /d /c "title <marker> & <next command>"`, so that the marker stands in the agent's
// command line, and run single commands through it. This does what those command lines ask:
// `title` (there is no window to name here), `echo text> file` (or >> to append, or to the
// output), `mklink /H link target` (a hard link, made by ln), and any other command as a program
// started with its arguments and waited for. The
// commands run in order; the last one's exit code is this program's.
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace QuaveNex.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Everything after /c is the command line; /d (no AutoRun) has nothing to skip here.
        var line = string.Join(' ', args.SkipWhile(a => !a.Equals("/c", StringComparison.OrdinalIgnoreCase)).Skip(1));
        var exitCode = 0;
        foreach (var command in Split(line, '&').Select(c => c.Trim()).Where(c => c.Length > 0))
            exitCode = Run(command);
        return exitCode;
    }

    private static int Run(string command)
    {
        var words = Split(command, ' ').Where(w => w.Length > 0).Select(w => w.Replace("\"", "")).ToList();
        switch (words[0].ToLowerInvariant())
        {
            case "title":
                return 0;
            case "echo":
                var redirect = Split(command, '>');
                var text = redirect[0][4..].Trim() + "\r\n";
                if (redirect.Count == 1)
                    Console.Write(text);
                else if (redirect.Count == 3)   // >> appends
                    File.AppendAllText(redirect[2].Trim().Replace("\"", ""), text);
                else
                    File.WriteAllText(redirect[1].Trim().Replace("\"", ""), text);
                return 0;
            case "mklink" when words.Count == 4 && words[1].Equals("/H", StringComparison.OrdinalIgnoreCase):
                words = ["ln", words[3], words[2]];
                break;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(words[0], words.Skip(1)) { UseShellExecute = false })!;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception)
        {
            Console.Error.WriteLine($"'{words[0]}' is not recognized as an internal or external command, operable program or batch file.");
            return 9009;
        }
    }

    /// <summary>The text cut at each separator that stands outside double quotes.</summary>
    private static List<string> Split(string text, char separator)
    {
        var parts = new List<string>();
        var part = new StringBuilder();
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"')
                quoted = !quoted;
            if (c == separator && !quoted)
            {
                parts.Add(part.ToString());
                part.Clear();
            }
            else
            {
                part.Append(c);
            }
        }

        parts.Add(part.ToString());
        return parts;
    }
}
