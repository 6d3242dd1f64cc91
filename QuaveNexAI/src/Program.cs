using QuaveNex.Data;

namespace QuaveNex;

internal static class Program
{
    // Minimum time the splash stays up after launch, so the logo registers even when
    // startup is fast. Skipped for startup runs (the app opens to the tray, deliberately).
    private static readonly TimeSpan MinimumSplashDuration = TimeSpan.FromSeconds(2);

    [STAThread]
    private static int Main(string[] args)
    {
        // Bare uninstall helper: reverses the client-owned wirings (agent hooks,
        // MCP entry) and exits.
        if (args.Contains("--remove-integrations", StringComparer.OrdinalIgnoreCase))
        {
            // Returns before any UI setup and before the single-instance mutex, so this can run
            // while the app is open.
            return RemoveIntegrations();
        }

        ApplicationConfiguration.Initialize();

        // Database failures are surfaced to the user instead of passing silently.
        DatabaseManager.DatabaseErrorReporter = message => MessageBox.Show(
            message, "QuaveNexAI - Database Error",
            MessageBoxButtons.OK, MessageBoxIcon.Error);

        // --minimized = started by autorun: build the window but do not show it.
        bool startMinimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);

        // One instance per user session: a second normal launch wakes the running
        // one instead of piling up processes; a second minimized launch just exits.
        using var mutex = new Mutex(initiallyOwned: true, SingleInstance.MutexName, out bool firstInstance);
        // The "Local\" prefix scopes the mutex to the user session. The using keeps it held until
        // Main returns, after Application.Run ends.
        if (!firstInstance)
        {
            if (!startMinimized)
            {
                SingleInstance.SignalShow();
            }

            // A second launch always exits with 0, whether or not it signalled the running copy.
            return 0;
        }

        var splash = new SplashForm();
        try
        {
            if (!startMinimized) // an autorun launch opens to the tray, not onto the splash
            {
                splash.Show();
                // Refresh and DoEvents paint the splash now, because the work that follows blocks
                // this thread.
                splash.Refresh();
                Application.DoEvents();
            }

            // Startup prep runs while the splash is up; the clock covers it so a slow
            // start does not also stack the minimum splash wait.
            var startupClock = System.Diagnostics.Stopwatch.StartNew();
            DatabaseManager.Instance.Initialize();

            // A turned-off sign-in start exits here WITHOUT ever showing a window.
            if (startMinimized && SignInStart.TurnedOff())
            {
                return 0;
            }

            ThemeManager.Initialize(); // detect once before any form builds its theme-derived SchemeBitmap

            var form = new MainForm() { StartInTray = startMinimized };

            // Keep the splash up for a minimum time so the logo registers before the app
            // opens behind it; then the form takes the foreground.
            var remaining = MinimumSplashDuration - startupClock.Elapsed;
            if (!startMinimized && remaining > TimeSpan.Zero)
            {
                // The sleep covers only what startup left. If startup took 0.5s, it sleeps 1.5s;
                // past 2s, it does not sleep at all.
                Thread.Sleep(remaining);
            }

            splash.Close();
            Application.Run(form);
            return 0;
        }
        finally
        {
            // Runs on every exit path, including the early sign-in return, so the splash is always
            // released.
            splash.Dispose();
        }
    }

    /// <summary>Reverses the client-owned wirings (exit code 1 when any
    /// removal threw, so the caller can see it).</summary>
    private static int RemoveIntegrations()
    {
        int failures = 0;

        var agents = new QuaveNex.Hooks.AgentHookInstaller(null!, null!);
        // Each agent is removed separately, so one failure does not stop the rest.
        foreach (var agent in new[] { QuaveNex.Hooks.HookAgent.ClaudeCode, QuaveNex.Hooks.HookAgent.Codex })
        {
            try { agents.Remove(agent); } catch (Exception) { failures++; }
        }

        try { new QuaveNex.Hooks.McpInstaller(null!, null!).Remove(); } catch (Exception) { failures++; }
        return failures == 0 ? 0 : 1;
    }
}
