namespace QuaveNex.Services;

/// <summary>A snapshot of the pipeline's counters.</summary>
public readonly record struct MonitoringPipelineStatistics(
    long Received, long Queued, long Written, long Dropped, long Failed);
