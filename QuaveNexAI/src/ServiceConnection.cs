using System.Threading;
using QuaveNex.Ipc;

namespace QuaveNex;

/// <summary>
/// The GUI's standing line to the service: a background poller keeps the latest status
/// fresh, and commands go over the same client, each recording the status it brings back.
/// </summary>
internal sealed class ServiceConnection : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ServiceClient _client = new(connectTimeoutMilliseconds: 300, autoStartService: false);
    private readonly Func<int> _pollIntervalMilliseconds;
    private volatile ServiceStatus _latest;
    private volatile bool _reachable = true;
    private Task? _poller;

    public ServiceConnection(ServiceStatus initialStatus, Func<int> pollIntervalMilliseconds)
    {
        _latest = initialStatus;
        _pollIntervalMilliseconds = pollIntervalMilliseconds;
    }

    /// <summary>The most recent status seen; the gauges read it every tick without blocking.</summary>
    public ServiceStatus Latest => _latest;

    public bool Reachable => _reachable;

    /// <summary>
    /// A one-off status query on a throwaway client: for the menu, where the GUI may be
    /// talking to a service the poller has never heard of.
    /// </summary>
    public static Task<ServiceStatus?> ProbeAsync()
    {
        return Task.Run(() =>
        {
            using var client = new ServiceClient(connectTimeoutMilliseconds: 300, autoStartService: false);
            return client.GetStatus();
        });
    }

    public void StartPolling()
    {
        _poller = Task.Run(() => PollAsync(_stop.Token));
    }

    private async Task PollAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Record(_client.GetStatus());

            try
            {
                // The interval is read again on every pass so a settings change takes effect
                // without restarting, and it is floored at 100 ms so a zero or negative setting
                // cannot spin the loop.
                await Task.Delay(Math.Max(100, _pollIntervalMilliseconds()), token)
                          .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sends a command for the dialogs that wait on an answer instead of polling toward it.
    /// Returns null when the service is unreachable.
    /// </summary>
    public async Task<ServiceResponse?> SendAsync(string command)
    {
        // The send blocks, so it runs on the pool; ConfigureAwait(true) brings the caller back to
        // the UI thread that waits on it.
        var response = await Task.Run(() => _client.Send(command)).ConfigureAwait(true);

        if (response == null)
        {
            Record(null);
        }
        else if (response.Status != null)
        {
            Record(response.Status);
        }

        return response;
    }

    private void Record(ServiceStatus? status)
    {
        // Any failed exchange, from the poller or a command, marks the service unreachable, but
        // the last good status is kept so the gauges still have something to show.
        _reachable = status != null;
        if (status != null)
        {
            _latest = status;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waiting lets a poll in flight finish before the client it uses is disposed; the wait is
        // capped at three seconds so closing cannot hang.
        try { _poller?.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
        _client.Dispose();
        _stop.Dispose();
    }
}
