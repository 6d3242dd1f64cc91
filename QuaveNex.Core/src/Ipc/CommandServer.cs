/*
 * Answers line-delimited JSON commands sent over a local named pipe by passing them to an
 * IServiceCommandHandler. A background accept loop creates a new pipe instance for each client.
 * Each connected client is served on its own task: it reads one request line, handles it and
 * writes one JSON response line, repeating until the client disconnects or the server stops.
 * Before reading a stored copy or taking a pre-edit copy, the server runs as the client to check
 * whether the caller could open the folder or the file. The accept loop and DisposeAsync share the
 * stop token and the list of connection tasks; DisposeAsync cancels both and waits a bounded time
 * for them to finish.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaveNex.Snapshots;

namespace QuaveNex.Ipc;

/// <summary>
/// Serves named-pipe commands from the GUI on the background service.
/// </summary>
public sealed class CommandServer : IAsyncDisposable
{
    private readonly IServiceCommandHandler _handler;
    private readonly string _pipeName;
    private readonly Action<string>? _log;
    /// <summary>
    /// Set by Start. DisposeAsync treats a null value as an already finished loop.
    /// </summary>
    private Task? _acceptLoop;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guarded by a lock on the list itself. Finished tasks are removed whenever a new client is
    /// accepted, so the list holds the live connections plus any that ended since the last accept.
    /// </summary>
    private readonly List<Task> _connections = [];

    public CommandServer(IServiceCommandHandler handler, string? pipeName = null, Action<string>? log = null)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        // The pipe name is fixed at construction, so the override variable is read only once,
        // here.
        _pipeName = pipeName ?? ServiceProtocol.PipeName;
        _log = log;
    }

    public void Start()
    {
        // Runs the loop on the thread pool so that Start returns at once; DisposeAsync awaits this
        // task.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_stop.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe(_pipeName);
                // MaxAllowedServerInstances lets earlier clients stay connected while this new
                // instance waits for the next one.
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // If cancellation arrives while the instance is created or waiting, the
                // unconnected instance is disposed and the loop ends.
                DisposeQuietly(pipe);
                break;
            }
            catch (IOException ex)
            {
                DisposeQuietly(pipe);
                _log?.Invoke("Pipe accept failed: " + ex.Message);
                try
                {
                    // The half-second pause keeps a repeating failure from spinning the loop.
                    // Cancellation during the pause also ends the loop.
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            // The pipe cannot be null here, because reaching this line means CreatePipe returned
            // and the wait completed. Serving on a separate task lets the loop go straight back to
            // waiting.
            var connection = Task.Run(() => ServeAsync(pipe!, token));
            lock (_connections)
            {
                _connections.RemoveAll(t => t.IsCompleted);
                _connections.Add(connection);
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        string? userName = null;
        var copy = new CopyCache();
        // leaveOpen lets the finally block dispose the pipe itself, after both the reader and the
        // writer.
        var reader = new StreamReader(pipe, Encoding.UTF8, true, bufferSize: 1024, leaveOpen: true);
        // With no byte-order mark, every response line starts directly with JSON. AutoFlush sends
        // each line as soon as it is written.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
        try
        {
            while (!token.IsCancellationRequested && pipe.IsConnected)
            {
                // A null line means the client closed the pipe with no partial line pending.
                string? line = await ReadLimitedLineAsync(reader, token).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                // The user name is looked up on the first request and then reused for the rest of
                // the connection.
                userName ??= GetClientUserName(pipe);
                ServiceResponse response = Handle(line, userName, pipe, copy);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, ServiceProtocol.Json)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            // An over-long request, a broken pipe or shutdown all end quietly here. Each one just
            // drops this connection.
            DisposeQuietly(writer);
            DisposeQuietly(reader);
            DisposeQuietly(pipe);
        }
    }

    /// <summary>
    /// Failures while disposing a broken pipe are swallowed, so the objects disposed after it are
    /// still cleaned up.
    /// </summary>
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

    private ServiceResponse Handle(string line, string userName, NamedPipeServerStream pipe, CopyCache copy)
    {
        ServiceRequest? request;
        try
        {
            // A body of literal JSON null deserializes to a null request. The command check below
            // refuses it.
            request = JsonSerializer.Deserialize<ServiceRequest>(line, ServiceProtocol.Json);
        }
        catch (JsonException)
        {
            return ServiceResponse.Failed("Request is not valid JSON.");
        }

        string? command = request?.Command;
        // A null command covers both a null request and a request with the command missing.
        // Matching is ordinal, so "Status" is refused.
        if (command is null || !ServiceCommands.All.Contains(command))
        {
            return ServiceResponse.Failed("Unknown command '" + request?.Command + "'.");
        }

        try
        {
            switch (command)
            {
                case ServiceCommands.Status:
                {
                    // Status returns immediately. Commands that change state break out of the
                    // switch instead and fall through to the reply built after it.
                    return new ServiceResponse(true, Status: _handler.GetStatus());
                }

                case ServiceCommands.Pause:
                    _handler.Pause(userName);
                    break;
                case ServiceCommands.Resume:
                    _handler.Resume(userName);
                    break;
                case ServiceCommands.Reload:
                    _handler.Reload(userName);
                    break;
                case ServiceCommands.RestartPipeline:
                    _handler.RestartPipeline(userName);
                    break;
                case ServiceCommands.PlanUndo:
                {
                    // A missing SessionId and a handler that returns null both give the same
                    // failure.
                    UndoPlan? plan = request!.SessionId is { } id ? _handler.PlanUndo(id) : null;
                    return plan is null
                        ? ServiceResponse.Failed("There is nothing to undo for that session.")
                        : new ServiceResponse(true, Plan: plan);
                }

                case ServiceCommands.ReadCopy:
                    return ReadCopy(request!, userName, pipe, copy);
                case ServiceCommands.ClearSnapshots:
                    _handler.ClearSnapshots(userName);
                    break;
                case ServiceCommands.PreEdit:
                    return PreEdit(request!, userName, pipe);
            }

            // After pause, resume, reload, restart-pipeline or clear-snapshots, the reply carries
            // the status read after the command ran.
            return new ServiceResponse(true, Status: _handler.GetStatus());
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log; the client receives just its message.
            _log?.Invoke($"Command '{command}' from {userName} failed: {ex}");
            return ServiceResponse.Failed(command + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns one chunk of a stored copy, which is kept between chunks of the
    /// same copy. The copy is rejected when the client could not open its folder,
    /// because the service holds the snapshot store and reads on their behalf.
    /// </summary>
    private ServiceResponse ReadCopy(ServiceRequest request, string userName, NamedPipeServerStream pipe, CopyCache copy)
    {
        // The request needs a non-empty, fully qualified path, a hash that SnapshotStore accepts
        // and a non-negative offset.
        if (request.Path is not { Length: > 0 } path || !Path.IsPathFullyQualified(path)
            || !SnapshotStore.IsValidHash(request.Hash) || request.Offset is not { } offset || offset < 0)
        {
            return ServiceResponse.Failed("read-copy needs a full path, a stored copy's name and an offset.");
        }

        // A cache hit on the same path and hash skips both the folder check and the store read.
        // The check therefore runs once per copy on a connection, not once per chunk.
        if (copy.Content is null || copy.Path != path || copy.Hash != request.Hash)
        {
            // The content is cleared before the check, so a refused request leaves nothing that a
            // later request for the same path and hash could reuse.
            copy.Content = null;
            if (!CanClientOpenFolderOf(pipe, path))
            {
                _log?.Invoke($"Refused a stored copy of {path} to {userName}: they can't open its folder.");
                return ServiceResponse.Failed("You don't have access to that file's folder.");
            }

            copy.Content = _handler.ReadCopy(path, request.Hash!);
            copy.Path = path;
            // Path and Hash are recorded even when Content is null. The test above also requires
            // Content, so a missing copy is looked up again on the next request.
            copy.Hash = request.Hash;
            if (copy.Content is null)
            {
                return ServiceResponse.Failed("That file's history has no such copy.");
            }
        }

        // Example with 2,500,000 bytes: offset 0 gives 1,048,576 bytes, and offset 2,097,152 gives
        // 402,848. An offset past the end clamps to the length, which gives empty Data with Total
        // still set. The cast cannot overflow because the minimum is at most an int length.
        var start = (int)Math.Min(offset, copy.Content.Length);
        int count = Math.Min(copy.Content.Length - start, ServiceProtocol.CopyChunkBytes);
        return new ServiceResponse(true, Data: Convert.ToBase64String(copy.Content, start, count), Total: copy.Content.Length);
    }

    /// <summary>
    /// Makes sure a change being written soon has stored copies, tagged with
    /// the agent that will make it. The service acts only on behalf of a local
    /// user who could read the file themselves.
    /// </summary>
    private ServiceResponse PreEdit(ServiceRequest request, string userName, NamedPipeServerStream pipe)
    {
        if (request.Path is not { Length: > 0 } path || !Path.IsPathFullyQualified(path))
        {
            return ServiceResponse.Failed("pre-edit needs a full path.");
        }

        string fullPath;
        try
        {
            // GetFullPath resolves "." and ".." segments, so the existence check, the read check
            // and the handler all see the same path.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return ServiceResponse.Failed("pre-edit needs a valid path.");
        }

        // A file that does not exist is reported as NoFile with success, without a read check and
        // without calling the handler.
        if (!File.Exists(fullPath))
        {
            return new ServiceResponse(true, Result: nameof(PreEditOutcome.NoFile));
        }

        if (!CanClientRead(pipe, fullPath))
        {
            _log?.Invoke($"Refused a pre-edit copy of {fullPath} for {userName}: they can't read it.");
            return ServiceResponse.Failed("You can't read that file.");
        }

        // The handler returns null when snapshots are not running, and that becomes a failure
        // reply.
        PreEditOutcome? outcome = _handler.PreEdit(fullPath, request.Agent);
        return outcome is null
            ? ServiceResponse.Failed("Snapshots aren't running.")
            : new ServiceResponse(true, Result: outcome.ToString());
    }

    /// <summary>Whether the client could open the file, taken before reading for it.</summary>
    private static bool CanClientRead(NamedPipeServerStream pipe, string path)
    {
        bool allowed = false;
        try
        {
            // The delegate runs under the pipe client's identity, so opening the file tests the
            // client's access rights, not the service's.
            pipe.RunAsClient(() =>
            {
                try
                {
                    // The wide share flags stop another process's open handles from making the
                    // test fail for a reason other than access.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite | FileShare.Delete))
                    {
                    }

                    allowed = true;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // An IOException while the file still exists is taken as readable. Only access
                    // errors, or a file that has gone, give false.
                    allowed = true;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    allowed = false;
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // If running as the client fails, the answer is false.
            allowed = false;
        }

        return allowed;
    }

    /// <summary>Whether the client could open the file's nearest existing folder.</summary>
    private static bool CanClientOpenFolderOf(NamedPipeServerStream pipe, string path)
    {
        // Walks up to the nearest folder that exists. For C:\a\b\c.txt where only C:\a exists,
        // C:\a is checked. If no ancestor exists the result is null, which refuses the request.
        string? folder = Path.GetDirectoryName(path);
        while (folder is not null && !Directory.Exists(folder))
        {
            folder = Path.GetDirectoryName(folder);
        }

        if (folder is null)
        {
            return false;
        }

        bool allowed = false;
        try
        {
            pipe.RunAsClient(() =>
            {
                try
                {
                    using IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
                    // MoveNext reads the first entry. Its result is ignored, so an empty folder
                    // still counts as openable.
                    entries.MoveNext();
                    allowed = true;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    allowed = false;
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            allowed = false;
        }

        return allowed;
    }

    private static async Task<string?> ReadLimitedLineAsync(StreamReader reader, CancellationToken token)
    {
        var builder = new StringBuilder();
        // Reading one character at a time lets the length check stop the line the moment it passes
        // the limit.
        var buffer = new char[1];
        while (true)
        {
            int read = await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (read == 0)
            {
                // At end of stream, a partial line is returned as a final request; an empty one
                // returns null, which ends the connection.
                return builder.Length == 0 ? null : builder.ToString();
            }

            char ch = buffer[0];
            if (ch == '\n')
            {
                // Lines may end in either LF or CRLF.
                return builder.ToString().TrimEnd('\r');
            }

            builder.Append(ch);
            // Example: 4,097 characters without a newline throws here, and ServeAsync then drops
            // the connection.
            if (builder.Length > ServiceProtocol.MaxRequestLength)
            {
                throw new IOException("Request too long.");
            }
        }
    }

    private static string GetClientUserName(NamedPipeServerStream pipe)
    {
        try
        {
            string name = pipe.GetImpersonationUserName();
            int separator = name.LastIndexOf('\\');
            return separator >= 0 ? name[(separator + 1)..] : name;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // This placeholder is what the log and the handler calls receive for this connection.
            return "unknown user";
        }
    }

    private static NamedPipeServerStream CreatePipe(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the pipe is a Unix socket, which never reaches the network; it is opened
            // to every local user, as the access list below does on Windows.
            var local = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The socket path is worked out here: a rooted name is used as it is, otherwise a
            // prefixed name in the temp folder. Read and write are then granted to owner, group
            // and others.
            File.SetUnixFileMode(Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
            return local;
        }

        var security = new PipeSecurity();
        // Any authenticated user; network callers refused.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // A deny entry takes precedence over the allow for authenticated users, so network logons
        // are refused.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        // The service's own account.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));

        // Buffer sizes of zero leave the sizes to the system. The handle is not passed to child
        // processes.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security,
            HandleInheritability.None);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the accept loop and the connection reads before the wait below
        // starts.
        _stop.Cancel();
        Task[] drain;
        lock (_connections)
        {
            // The list is copied under the lock because the accept loop may still be adding to it.
            drain = _connections.ToArray();
        }

        // When the three seconds pass, WaitAsync throws a TimeoutException. It is logged below,
        // along with any fault from a connection or the loop.
        try
        {
            // Connections may not end on cancellation, so the wait is bounded.
            await Task.WhenAll(drain.Append(_acceptLoop ?? Task.CompletedTask)).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Pipe shutdown: " + ex.GetType().Name + ": " + ex.Message);
        }

        _stop.Dispose();
    }

    /// <summary>The last stored copy read, so reading it in chunks reads it once.</summary>
    private sealed class CopyCache
    {
        /// <summary>
        /// A new CopyCache is made for each connection in ServeAsync, so its fields are never
        /// shared between clients.
        /// </summary>
        public string? Path;
        public string? Hash;
        public byte[]? Content;
    }
}
