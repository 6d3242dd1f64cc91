using QuaveNex.Services;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>Settings shared through the database, and the trial that reads its start from them.</summary>
public class SettingsTests
{
    [Fact]
    public void Settings_read_back_with_their_defaults_and_bounds()
    {
        Assert.True(Db.GetMinimizeToTray());
        // Out of range is clamped; unreadable falls back to the default.
        Db.SetBatchSize(0);
        Assert.Equal(1, Db.GetBatchSize());
        Db.SetSetting("BatchSize", "many");
        Assert.Equal(250, Db.GetBatchSize());
        Assert.Equal((int)FileEventProcessor.DefaultBatchWait.TotalMilliseconds, Db.GetBatchWaitMilliseconds());

        Db.SetSetting("BurstThreshold", "");
        Assert.Equal((true, BurstDetector.DefaultThreshold, 10), (Db.GetBurstAlerts(), Db.GetBurstThreshold(), Db.GetBurstWindowSeconds()));
        Db.SetBurstThreshold(5);
        Assert.Equal(20, Db.GetBurstThreshold());

        // Blank skip-folder names are dropped, the others trimmed.
        Db.SetSnapshotLimits(4096, [" bin ", "", "obj"], [".log"], 3, 128L * 1024 * 1024);
        Assert.Equal(["bin", "obj"], Db.GetSnapshotUserSkipFolders());
        Assert.Null(Db.GetHookSeenUtc("Nobody"));
    }

    [Fact]
    public void The_trial_runs_thirty_days_from_its_earliest_start_then_stops_new_copies()
    {
        var now = DateTime.UtcNow;
        Db.SetSetting("TrialStartedUtc:1", "");
        Assert.Equal(now, Trial.EnsureStarted(Db, now));
        Assert.Equal((ProState.Trial, 30), (Trial.Current(Db, now).State, Trial.Current(Db, now).DaysLeft));
        // A later start never moves the earliest one forward.
        Assert.Equal(now, Trial.EnsureStarted(Db, now.AddDays(5)));

        var ending = Trial.Current(Db, now.AddDays(24));
        Assert.Equal((ProState.TrialEnding, 6, true), (ending.State, ending.DaysLeft, ending.TakingCopies));
        var ended = Trial.Current(Db, now.AddDays(30));
        Assert.Equal((ProState.MonitoringOnly, false), (ended.State, ended.TakingCopies));
    }
}
