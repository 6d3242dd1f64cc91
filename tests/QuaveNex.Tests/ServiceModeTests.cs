/*
 * Runs the built service once for each diagnostic flag and checks that its standard output holds
 * the expected report line and that it exits with 0. The solution root is found by walking up from
 * the test output folder until QuaveNex.slnx appears.
 */
using System.Diagnostics;

namespace QuaveNex.Tests;

/// <summary>
/// The service's diagnostic modes, run as the README runs them: with the cmd.exe stand-in and
/// PowerShell (test.sh installs it in .tools) on PATH.
/// </summary>
public class ServiceModeTests
{
    [Theory]
    [InlineData("--attribution-selftest", "  Result: ALL PASSED")]
    [InlineData("--undo-selftest", "  Result: ALL PASSED")]
    [InlineData("--attribution-bench", "  Result: ALL PASSED")]
    [InlineData("--attribution-probe", "  Totals by kind:")]
    public void A_mode_runs_to_its_report_and_exit_code(string mode, string reportLine)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "QuaveNex.slnx"))) root = root.Parent!;
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "QuaveNex.Service"), [mode])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // The output folder and the root's .tools folder go ahead of the inherited PATH, so the
        // child finds those programs first.
        start.Environment["PATH"] = string.Join(Path.PathSeparator, AppContext.BaseDirectory, Path.Combine(root.FullName, ".tools"), Environment.GetEnvironmentVariable("PATH"));
        using var service = Process.Start(start)!;
        // Output is read asynchronously before the wait so the child never blocks on a full pipe.
        var report = service.StandardOutput.ReadToEndAsync();
        // 300_000 ms is five minutes per mode.
        Assert.True(service.WaitForExit(300_000), mode + " didn't finish");

        // Lines are split on '\n' with a trailing '\r' trimmed, so either line ending matches; the
        // whole line must match, two leading spaces included.
        Assert.Contains(reportLine, report.Result.Split('\n').Select(line => line.TrimEnd('\r')));
        Assert.Equal(0, service.ExitCode);
    }
}
