using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaveNex.Snapshots;

namespace QuaveNex.Ipc;

/// <summary>
/// Talks to the background service from the GUI. One connection, created lazily
/// and re-made after a failure (the service restarts, the pipe breaks, etc.).
/// Calls are serialized: the protocol is one line out, one line back.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    /// <summary>
    /// The default wait for a reply. Slower commands pass their own timeout.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    private readonly string _pipeName;
    private readonly int _connectTimeoutMilliseconds;
    private readonly bool _allowImpersonation;
    private readonly bool _autoStartService;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// The protocol carries no request ids. Replies are matched by order, so only one request may
    /// be in flight per connection.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="autoStartService">When the service doesn't answer, ask the Service Control Manager
    /// to start it, and connect once it runs.</param>
    public ServiceClient(string? pipeName = null, int connectTimeoutMilliseconds = 300, bool allowImpersonation = false,
        bool autoStartService = false)
    {
        _pipeName = pipeName ?? ServiceProtocol.PipeName;
        _connectTimeoutMilliseconds = connectTimeoutMilliseconds;
        _allowImpersonation = allowImpersonation;
        _autoStartService = autoStartService;
    }

    /// <summary>
    /// Current state, or null when the service can't be reached.
    /// A short connect timeout, so a dead pipe doesn't make the interface hang.
    /// </summary>
    public ServiceStatus? GetStatus()
    {
        return Send(ServiceCommands.Status)?.Status;
    }

    /// <summary>Sends a command and returns the response, or null if the service couldn't be reached.</summary>
    public ServiceResponse? Send(string command)
    {
        return Send(new ServiceRequest(command));
    }

    /// <summary>
    /// Asks the service for an undo plan for one session, waiting up to two minutes.
    /// </summary>
    public ServiceResponse? PlanUndo(long sessionId)
    {
        return Send(new ServiceRequest(ServiceCommands.PlanUndo, SessionId: sessionId), TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Asks the running service to keep copies of a file a change is about to
    /// touch, tagged with the agent that will make it. Null when the service
    /// can't be reached.
    /// </summary>
    public ServiceResponse? PreEdit(string path, string? agent = null, TimeSpan? replyTimeout = null)
    {
        return Send(new ServiceRequest(ServiceCommands.PreEdit, Path: path, Agent: agent), replyTimeout);
    }

    /// <summary>
    /// Reads a stored copy from the background service, which has the snapshot
    /// store and reads it on the calling client's behalf. Null when the service
    /// can't be reached, the copy is gone or its content doesn't match the hash;
    /// the data is the whole copy.
    /// </summary>
    public byte[]? ReadCopy(string path, string hash)
    {
        using var content = new MemoryStream();
        while (true)
        {
            // The offset is the number of bytes gathered so far, so each request asks for the next
            // chunk. A 2,500,000-byte copy takes requests at 0, 1,048,576 and 2,097,152.
            ServiceResponse? response = Send(new ServiceRequest(ServiceCommands.ReadCopy, Path: path, Hash: hash, Offset: content.Length),
                TimeSpan.FromSeconds(30));
            if (response is not { Ok: true, Data: { } data, Total: { } total })
            {
                return null;
            }

            byte[] part = Convert.FromBase64String(data);
            // An empty chunk before the total is reached would otherwise repeat the same request
            // forever.
            if (part.Length == 0 && content.Length < total)
            {
                return null;
            }

            content.Write(part);
            if (content.Length >= total)
            {
                break;
            }
        }

        byte[] result = content.ToArray();
        // The joined chunks must hash to the requested name. Otherwise the caller gets null rather
        // than wrong data.
        return SnapshotStore.HashOf(result) == hash.ToLowerInvariant() ? result : null;
    }

    public ServiceResponse? Send(ServiceRequest request, TimeSpan? replyTimeout = null)
    {
        lock (_gate)
        {
            // A stale connection, such as one left from before the service restarted, fails once.
            // The second attempt runs on a fresh connection.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    EnsureConnected();
                    _writer!.WriteLine(JsonSerializer.Serialize(request, ServiceProtocol.Json));
                    string? line = ReadReply(replyTimeout ?? ReplyTimeout);
                    // A null line means the service closed the pipe. That falls through to
                    // Disconnect and the retry.
                    if (line is not null)
                    {
                        return JsonSerializer.Deserialize<ServiceResponse>(line, ServiceProtocol.Json);
                    }
                }
                catch (TimeoutException)
                {
                    // The service is there but not answering this command; a
                    // reconnect wouldn't help, and waiting again is no better.
                    Disconnect();
                    return null;
                }
                catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException)
                {
                    // Stale connection; reconnect once before giving up.
                }

                // Any failure other than a timeout drops the connection, so the next attempt or
                // call reconnects.
                Disconnect();
            }

            return null;
        }
    }

    /// <summary>Waits for a reply, raising <see cref="TimeoutException"/> rather than giving up quietly.</summary>
    private string? ReadReply(TimeSpan timeout)
    {
        // The read takes no cancellation token. On timeout it keeps running, which is why Send
        // drops the connection.
        Task<string?> reading = _reader!.ReadLineAsync();
        // WaitAny doesn't throw for a failed read, so its IOException comes out of GetResult below
        // as itself rather than wrapped in an AggregateException.
        if (Task.WaitAny([reading], timeout) < 0)
        {
            // The abandoned read's fault is observed here so it is not reported later as an
            // unobserved task exception.
            reading.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException("The QuaveNexAI Monitor service did not reply.");
        }

        return reading.GetAwaiter().GetResult();
    }

    private void EnsureConnected()
    {
        if (_pipe is { IsConnected: true })
        {
            return;
        }

        Disconnect();
        // Identification lets the service see who is calling; impersonation,
        // when allowed, also lets it act as the caller.
        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            _allowImpersonation ? TokenImpersonationLevel.Impersonation : TokenImpersonationLevel.Identification);
        try
        {
            try
            {
                // A connect timeout reaches Send's TimeoutException handler, so it is not retried
                // there.
                pipe.Connect(_connectTimeoutMilliseconds);
            }
            catch (TimeoutException) when (_autoStartService && StartService())
            {
                pipe.Connect(_connectTimeoutMilliseconds);
            }
        }
        catch
        {
            // The pipe isn't stored yet, so nothing else would dispose it.
            pipe.Dispose();
            throw;
        }

        _pipe = pipe;
        // Reader and writer leave the pipe open, so Disconnect can close each one separately.
        _reader = new StreamReader(pipe, Encoding.UTF8, true, bufferSize: 1024, leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
    }

    /// <summary>
    /// Starts the stopped service and waits until it runs. False where there is no Service Control
    /// Manager, the service isn't installed or stopped, or this account may not start it.
    /// </summary>
    private static bool StartService()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var service = new System.ServiceProcess.ServiceController(ServiceProtocol.ServiceName);
            // Only a stopped service is started. One that is starting, stopping or paused returns
            // false.
            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                return false;
            }

            service.Start();
            // If the service is not running within 15 seconds, the timeout is caught below and the
            // result is false.
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private void Disconnect()
    {
        DisposeQuietly(_writer);
        DisposeQuietly(_reader);
        DisposeQuietly(_pipe);
        // With the fields cleared, EnsureConnected sees no pipe and builds a new one.
        _writer = null;
        _reader = null;
        _pipe = null;
    }

    private static void DisposeQuietly(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        // Taking the gate keeps Dispose from tearing down a connection while Send is using it.
        lock (_gate)
        {
            Disconnect();
        }
    }
}
