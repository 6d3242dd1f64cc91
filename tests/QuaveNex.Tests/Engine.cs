using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>
/// The monitoring engine joined as the service joins it: a watched folder with snapshots on, the
/// monitor feeding the pipeline, the pipeline feeding the capturer and the burst watcher.
/// </summary>
internal sealed class Engine : IDisposable
{
    public readonly string Folder = NewFolder();
    public readonly MonitoredFolder Watched;
    public readonly SnapshotStore Store = SnapshotStore.ForDatabase(Db.DatabasePath);
    public readonly SnapshotCapturer Capturer;
    public readonly BurstWatcher Bursts = new(Db, _ => { }, TimeSpan.Zero);
    public readonly MonitoringPipeline Pipeline = new(Db.GetQueueCapacity(), Db.GetBatchSize(), TimeSpan.FromMilliseconds(Db.GetBatchWaitMilliseconds()));
    public readonly FileMonitorService Monitor;

    /// <param name="files">Files the folder holds before it is watched: name and text.</param>
    public Engine(params (string Name, string Text)[] files)
    {
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
            File.WriteAllText(PathOf(name), text);
        }

        Watched = Db.AddMonitoredFolder(Folder);
        Db.SetMonitoredFolderSnapshots(Watched.Id, true);
        Capturer = new SnapshotCapturer(Db, Store);
        Pipeline.FileEventProcessed += (_, e) =>
        {
            Capturer.OnRecorded(e.Record);
            Bursts.OnRecorded(e.Record);
        };
        Pipeline.Start();
        Monitor = new FileMonitorService(Pipeline);
        Monitor.Touched += Capturer.OnTouched;
        Monitor.ChangesLost += Capturer.OnChangesLost;
        Capturer.Start();
        var folders = Db.GetMonitoredFolders();
        Capturer.SetFolders(folders, true);
        Bursts.Reload(folders);
        Monitor.Start();
    }

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>The folder's first copies are taken: its undo promise has started.</summary>
    public bool BaselineTaken() => WaitUntil(() => Db.GetMonitoredFolders().Single(f => f.Id == Watched.Id).SnapshotsFromUtc is not null);

    /// <summary>Waits until what happened on disk is logged and copied.</summary>
    public void Settle()
    {
        Thread.Sleep(300);
        Assert.True(WaitUntil(() => Pipeline.GetStatistics().Queued == 0 && Capturer.Stats.Pending == 0));
        Capturer.Flush();
    }

    /// <summary>The folder's log rows, oldest first.</summary>
    public List<FileEventRecord> Rows() => Db.GetFileEventsPage("Id", true, 0, 10_000, "Location", Folder);

    public void Dispose()
    {
        Monitor.Stop();
        Capturer.Dispose();
        Bursts.Dispose();
        Pipeline.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Db.RemoveMonitoredFolder(Watched.Id);
    }
}
