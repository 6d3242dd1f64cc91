using System.Diagnostics;
using QuaveNex.Ipc;

namespace QuaveNex.Tests;

/// <summary>
/// The monitor service as its README starts it: its own program, on the tests' data folder, with
/// a pipe of its own.
/// </summary>
internal sealed class ServiceHost : IDisposable
{
    public readonly string PipeName = "QuaveNex-Test-" + Guid.NewGuid().ToString("N");
    private Process? _process;

    public ServiceHost() => Start();

    public ServiceClient Client(int timeoutMilliseconds = 3000) => new(PipeName, timeoutMilliseconds);

    public void Start()
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "QuaveNex.Service"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment[ServiceProtocol.PipeNameOverrideVariable] = PipeName;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        using var client = Client();
        Assert.True(TestDatabase.WaitUntil(() => client.GetStatus() is not null), "the service didn't answer");
    }

    /// <summary>Stops it as the system stops a service, and waits until it has.</summary>
    public void Stop()
    {
        if (_process is null || _process.HasExited) return;
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        if (!_process.WaitForExit(30_000)) _process.Kill();
        _process = null;
    }

    public void Dispose() => Stop();
}
