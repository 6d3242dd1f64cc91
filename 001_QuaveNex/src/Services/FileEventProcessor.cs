namespace QuaveNex.Services;

/// <summary>The log's batch writer: the defaults it runs with when no setting overrides them.</summary>
public static class FileEventProcessor
{
    /// <summary>How long a partly filled batch waits for more events before it is committed.</summary>
    public static readonly TimeSpan DefaultBatchWait = TimeSpan.FromMilliseconds(100);
}
