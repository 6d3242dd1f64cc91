namespace QuaveNex.Attribution;

/// <summary>
/// Turns a trace's UTC timestamps -- read off the clock that stamps its records, which need not be the system
/// clock -- onto the machine's wall clock, so attributing a QuaveNex change to the process traced alongside
/// it compares like with like instead of assuming the two clocks agree.
/// </summary>
public sealed class TraceClock
{
    /// <summary>
    /// How far the offset must move between records before it counts as a jump rather than a drift.
    /// </summary>
    public static readonly TimeSpan JumpThreshold = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How often the offset is re-weighed, so a trace's early records cannot pin the answer for the rest of a
    /// session.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(2);

    private readonly Func<DateTime> _utcNow;

    public TraceClock(Func<DateTime>? utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);

    /// <summary>
    /// Raised with the size of each jump once the clock has been realigned to it.
    /// </summary>
    public event Action<TimeSpan>? Realigned;

    /// <summary>
    /// How many times the clock was realigned after a jump.
    /// </summary>
    public int Realignments { get; private set; }

    /// <summary>
    /// Records that arrived off the agreed clock and were not followed by another on the same new clock.
    /// </summary>
    public int StrayEvents { get; private set; }

    private readonly object _gate = new();
    private TimeSpan? _offset;
    private TimeSpan _windowMin;
    private DateTime _windowStart;
    private TimeSpan? _suspectedJump;

    /// <summary>
    /// <paramref name="traceUtc"/> expressed on the wall clock: the smallest offset seen recently, corrected
    /// whenever the log shows the clock jumped (sleep, resume, or someone setting it) and taking on a new
    /// offset only once the next record confirms it. A record off the agreed clock but not yet confirmed is
    /// still converted with the current offset.
    /// </summary>
    public DateTime ToWallClock(DateTime traceUtc)
    {
        DateTime now = _utcNow();
        TimeSpan observed = now - traceUtc;
        TimeSpan? realigned = null;
        DateTime wallClock;

        lock (_gate)
        {
            if (_offset is not { } current)
            {
                // The first record fixes the offset outright; with nothing to compare against, it
                // cannot be judged a jump.
                _offset = observed;
                _windowMin = observed;
                _windowStart = now;
            }
            else if ((observed - current).Duration() > JumpThreshold)
            {
                // The second off-clock record must land within JumpThreshold of the first to
                // confirm the jump; otherwise it becomes the new suspect.
                if (_suspectedJump is { } suspected && (observed - suspected).Duration() <= JumpThreshold)
                {
                    // The clock moved and this record confirms it: take on the smaller of the two offsets
                    // that showed the new clock.
                    realigned = observed - current;
                    Realignments++;
                    // Latency only adds to the observed offset, so the smaller of the two
                    // confirming readings is nearer the true one.
                    _offset = observed < suspected ? observed : suspected;
                    _windowMin = _offset.Value;
                    _windowStart = now;
                    _suspectedJump = null;
                }
                else
                {
                    // Ignore the new offset until it repeats; a clock moved for good does so on the next
                    // record. A suspected jump the next record did not confirm counts as a stray.
                    if (_suspectedJump is not null)
                        StrayEvents++;
                    _suspectedJump = observed;
                }
            }
            else
            {
                // Agreed: keep the smallest offset seen, since delivery latency only makes it larger, and let
                // the window's minimum take over once the window has run.
                if (_suspectedJump is not null)
                {
                    // The suspected jump was a single stray record.
                    StrayEvents++;
                    _suspectedJump = null;
                }

                if (observed < _windowMin)
                    _windowMin = observed;
                // Within the window the offset only shrinks, taking each smaller reading at once.
                if (observed < current)
                    _offset = observed;

                // Every Window the offset is reset to the window's minimum, which may be larger
                // than before, so one unusually early reading cannot pin the offset for the rest
                // of the session.
                if (now - _windowStart >= Window)
                {
                    _offset = _windowMin;
                    _windowMin = observed;
                    _windowStart = now;
                }
            }

            wallClock = traceUtc + _offset.Value;
        }

        // The event is raised outside the lock so a handler that calls back into ToWallClock
        // cannot deadlock.
        if (realigned is { } delay)
            Realigned?.Invoke(delay);

        return wallClock;
    }
}
