using System.Diagnostics;
using QuaveNex.Ipc;

namespace QuaveNex.UiTests;

/// <summary>
/// The monitor service as the README starts it, built by the solution, on the tests' data folder
/// and pipe: undo, restore and compare read their copies from it.
/// </summary>
internal sealed class ServiceHost : IDisposable
{
    private readonly Process _process;

    public ServiceHost()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "QuaveNex.slnx"))) root = root.Parent!;
        var program = Path.Combine(root.FullName, "QuaveNex.Service", "bin", "Debug", "net10.0", "QuaveNex.Service");
        Assert.True(File.Exists(program), "build the solution first: " + program);
        _process = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        using var client = new ServiceClient();
        Assert.True(Ui.PumpUntil(() => client.GetStatus() is not null), "the service didn't answer");
    }

    /// <summary>Stops it as the system stops a service, and waits until it has.</summary>
    public void Dispose()
    {
        Process.Start("kill", "-TERM " + _process.Id)!.WaitForExit();
        if (!_process.WaitForExit(30_000)) _process.Kill();
    }
}
