using System.Collections.Concurrent;
using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>One record the log has just stored (its Id is set), and whether its folder sends alerts.</summary>
public sealed class FileChangeDetectedEventArgs(FileEventRecord record, bool sendAlerts) : EventArgs
{
    public FileEventRecord Record { get; } = record;
    public bool SendAlerts { get; } = sendAlerts;
}

/// <summary>
/// Carries the watcher's changes into the log: a bounded queue, so a flood of changes costs
/// memory only up to its capacity (what does not fit is dropped and counted), and one writer that
/// stores them in batches, each batch in one transaction. Every stored record is then handed on
/// through <see cref="FileEventProcessed"/>, to attribution, snapshots, bursts and the grid.
/// </summary>
public sealed class MonitoringPipeline : IAsyncDisposable
{
    private readonly BlockingCollection<PendingFileEvent> _queue;
    private readonly int _batchSize;
    private readonly TimeSpan _batchWait;
    private Task? _writer;
    private long _received, _written, _dropped, _failed;

    public MonitoringPipeline(int eventCapacity = 50_000, int batchSize = 250, TimeSpan? batchWait = null)
    {
        _queue = new BlockingCollection<PendingFileEvent>(Math.Max(1, eventCapacity));
        _batchSize = Math.Max(1, batchSize);
        _batchWait = batchWait ?? FileEventProcessor.DefaultBatchWait;
    }

    /// <summary>Raised once per stored record, on the writer's thread.</summary>
    public event EventHandler<FileChangeDetectedEventArgs>? FileEventProcessed;

    /// <summary>A batch could not be stored, or a consumer of stored records failed.</summary>
    public event Action<Exception>? ProcessingFailed;

    /// <summary>Starts the writer. Changes posted before this wait in the queue.</summary>
    public void Start() =>
        _writer ??= Task.Factory.StartNew(WriteLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>Queues one change; false when the queue is full and the change is dropped.</summary>
    public bool Post(PendingFileEvent change)
    {
        Interlocked.Increment(ref _received);
        if (!_queue.IsAddingCompleted && _queue.TryAdd(change))
        {
            return true;
        }

        Interlocked.Increment(ref _dropped);
        return false;
    }

    /// <summary>Queued counts what was taken in and is not yet stored or failed, so 0 means drained.</summary>
    public MonitoringPipelineStatistics GetStatistics()
    {
        // The outcomes first and what was taken in last: everything counted out was counted in
        // before, so Queued never reads below zero.
        long written = Interlocked.Read(ref _written), dropped = Interlocked.Read(ref _dropped),
            failed = Interlocked.Read(ref _failed), received = Interlocked.Read(ref _received);
        return new MonitoringPipelineStatistics(received, received - dropped - written - failed, written, dropped, failed);
    }

    private void WriteLoop()
    {
        var batch = new List<PendingFileEvent>(_batchSize);
        // Ends once adding is complete and the queue has been emptied.
        while (_queue.TryTake(out var first, Timeout.Infinite))
        {
            batch.Add(first);
            var deadline = DateTime.UtcNow + _batchWait;
            while (batch.Count < _batchSize)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !_queue.TryTake(out var next, left))
                {
                    break;
                }

                batch.Add(next);
            }

            Write(batch);
            batch.Clear();
        }
    }

    private void Write(List<PendingFileEvent> batch)
    {
        var records = batch.Select(FileEventProcessor.ToRecord).ToList();
        try
        {
            DatabaseManager.Instance.InsertFileEvents(records);
            Interlocked.Add(ref _written, records.Count);
        }
        catch (Exception ex)
        {
            Interlocked.Add(ref _failed, records.Count);
            ProcessingFailed?.Invoke(ex);
            return;
        }

        try
        {
            for (var i = 0; i < records.Count; i++)
            {
                FileEventProcessed?.Invoke(this, new FileChangeDetectedEventArgs(records[i], batch[i].SendAlerts));
            }
        }
        catch (Exception ex)
        {
            // A failing consumer must not stop the log.
            ProcessingFailed?.Invoke(ex);
        }
    }

    /// <summary>Takes no more changes, stores everything already queued, then stops.</summary>
    public async ValueTask DisposeAsync()
    {
        _queue.CompleteAdding();
        // A pipeline that never started still stores what it was given.
        Start();
        await _writer!.ConfigureAwait(false);
    }
}
