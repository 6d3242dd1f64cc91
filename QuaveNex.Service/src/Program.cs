/*
 * Main either runs one diagnostic mode or runs the monitor as a service. A recognised first
 * argument runs that self-test, benchmark or probe and returns its exit code. Otherwise it builds
 * a host that runs MonitorWorker as the Windows service QuaveNexMonitor, with one shared
 * ServiceLog, and returns 0 once the host stops.
 */
using QuaveNex.Service;

internal class Program
{
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--attribution-selftest")
        {
            return AttributionSelfTest.Run(args.Length > 1 ? args[1] : null);
        }
        if (args.Length > 0 && args[0] == "--undo-selftest")
        {
            return UndoSelfTest.Run(args.Length > 1 ? args[1] : null);
        }

        if (args.Length > 0 && args[0] == "--attribution-bench")
        {
            return AttributionBenchmark.Run(args.Length > 1 ? args[1] : null);
        }

        // This mode needs three values after the flag; with fewer, none of these checks match and
        // the service starts.
        if (args.Length > 3 && args[0] == "--attribution-bench-agent")
        {
            return AttributionBenchmark.Agent(args[1], args[2], args[3]);
        }

        if (args.Length > 0 && args[0] == "--attribution-probe")
        {
            return AttributionProbe.Run(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
        }

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "QuaveNexMonitor";
        });

        builder.Services.Configure<HostOptions>(options =>
        {
            // Stopping waits up to 25 seconds for MonitorWorker to finish.
            options.ShutdownTimeout = TimeSpan.FromSeconds(25);
        });

        builder.Services.AddSingleton<ServiceLog>();
        builder.Services.AddHostedService<MonitorWorker>();

        var host = builder.Build();
        host.Run();
        return 0;
    }
}
