namespace QuaveNex;

/// <summary>
/// Keeps QuaveNexAI to one copy at a time per signed-in user. A second copy signals the running
/// copy through a named event so that it brings its window forward.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current sign-in session, so other users' copies
    /// don't collide.
    /// </summary>
    public const string MutexName = @"Local\QuaveNexAI.App";
    private const string ShowEventName = @"Local\QuaveNexAI.Show";

    /// <summary>Asks the running copy to show its window. Nothing happens if nothing is listening.</summary>
    public static void SignalShow()
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(ShowEventName);
            handle.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }

    /// <summary>
    /// Listens from now on: each signal from another copy calls show, on a background thread.
    /// </summary>
    public static void Listen(Action show)
    {
        // AutoReset makes each Set wake the listener once and then reset.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var listener = new Thread(() =>
        {
            // WaitOne with no timeout blocks until signalled. The thread is a background thread,
            // so it doesn't keep the process alive. The show action runs on this thread, not the
            // UI thread.
            while (signal.WaitOne())
            {
                show();
            }
        })
        {
            IsBackground = true,
            Name = "QuaveNexAI show listener"
        };
        listener.Start();
    }
}
