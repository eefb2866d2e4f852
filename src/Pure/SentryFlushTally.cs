/*
 * Counts retired queue entries per SentryFlushRetire value, with every counter access under one
 * lock object. Record and Count drop values outside the array range. Total, Describe and Clear
 * hold the lock across all six counters, so each sees a single consistent state. Failures adds
 * three separate Count calls, each locking on its own.
 */
namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Per-session tally of queue retire reasons. Counts are indexed by the
/// SentryFlushRetire value.
/// </summary>
public sealed class SentryFlushTally
{
    /// <summary>
    /// Matches the six reasons Describe prints; any enum value outside 0..5 is ignored by Record
    /// and reads as 0 from Count.
    /// </summary>
    private const int ReasonCount = 6;
    private readonly object _gate = new();
    private readonly int[] _counts = new int[ReasonCount];

    // Every counter read and write takes the lock.
    public void Record(SentryFlushRetire reason)
    {
        var i = (int)reason;
        // The range check runs before taking the lock, so bad input never contends for it.
        if (i < 0 || i >= ReasonCount) return;
        lock (_gate) _counts[i]++;
    }

    public int Count(SentryFlushRetire reason)
    {
        var i = (int)reason;
        if (i < 0 || i >= ReasonCount) return 0;
        lock (_gate) return _counts[i];
    }

    public int Total
    {
        get
        {
            lock (_gate)
            {
                var total = 0;
                for (var i = 0; i < ReasonCount; i++) total += _counts[i];
                return total;
            }
        }
    }

    /// <summary>
    /// Sums the same three reasons that SentryFlushPolicy.IsFailure treats as failures.
    /// </summary>
    public int Failures => Count(SentryFlushRetire.TimedOut) + Count(SentryFlushRetire.Exception) + Count(SentryFlushRetire.Rejected);

    public string Describe()
    {
        lock (_gate)
        {
            return "written=" + _counts[(int)SentryFlushRetire.Written]
                + " alreadyWritten=" + _counts[(int)SentryFlushRetire.AlreadyWritten]
                + " materialGone=" + _counts[(int)SentryFlushRetire.MaterialGone]
                + " timedOut=" + _counts[(int)SentryFlushRetire.TimedOut]
                + " exception=" + _counts[(int)SentryFlushRetire.Exception]
                + " rejected=" + _counts[(int)SentryFlushRetire.Rejected];
        }
    }

    public void Clear()
    {
        lock (_gate) for (var i = 0; i < ReasonCount; i++) _counts[i] = 0;
    }
}
