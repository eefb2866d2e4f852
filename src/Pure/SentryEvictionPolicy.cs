namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Which channel the pin re-check needed: our own id reacquired the
/// component, an ensured same-kind fill was accepted instead, or neither.
/// </summary>
public enum SentryPinRecovery
{
    /// <summary>Our pinned id missed but a predecessor lease resolved same-kind.</summary>
    Reacquired,
    /// <summary>No predecessor; an ensured same-kind unpinned fill was accepted.</summary>
    EnsuredFallback,
    /// <summary>No predecessor and the ensure fill failed.</summary>
    Lost,
}

/// <summary>
/// Session tally of eviction outcomes and pin recoveries.
/// </summary>
public sealed class SentryRecoveryTally
{
    /// <summary>
    /// These must equal the member counts of SentryEvictionOutcome and SentryPinRecovery. A member
    /// past them is silently ignored.
    /// </summary>
    private const int OutcomeCount = 5;
    private const int PinCount = 3;

    // Every mutator and reader locks, so a multi-counter snapshot is never torn.
    private readonly object _gate = new();
    // Indexed by SentryEvictionOutcome (NotAttempted..EvictedThenDead, 0..4).
    private readonly int[] _evictions = new int[OutcomeCount];
    // Indexed by SentryPinRecovery (Reacquired..Lost, 0..2).
    private readonly int[] _pins = new int[PinCount];

    public void RecordEviction(SentryEvictionOutcome outcome)
    {
        var i = (int)outcome;
        // NotAttempted (0) is never counted. Only outcomes 1 to 4 are tallied.
        if (i <= 0 || i >= OutcomeCount) return;
        lock (_gate) _evictions[i]++;
    }

    public void RecordPin(SentryPinRecovery pin)
    {
        var i = (int)pin;
        // Pin recoveries start at 0, so Reacquired is counted.
        if (i < 0 || i >= PinCount) return;
        lock (_gate) _pins[i]++;
    }

    public int Count(SentryEvictionOutcome outcome)
    {
        var i = (int)outcome;
        if (i <= 0 || i >= OutcomeCount) return 0;
        lock (_gate) return _evictions[i];
    }

    public int Count(SentryPinRecovery pin)
    {
        var i = (int)pin;
        if (i < 0 || i >= PinCount) return 0;
        lock (_gate) return _pins[i];
    }

    /// <summary>Evictions that actually ran, whatever the redecode proved.</summary>
    public int Evicted
    {
        get { lock (_gate) return _evictions[(int)SentryEvictionOutcome.EvictedThenLive] + _evictions[(int)SentryEvictionOutcome.EvictedThenDead]; }
    }

    public int Deferred { get { lock (_gate) return _evictions[(int)SentryEvictionOutcome.Deferred]; } }
    public int Failed { get { lock (_gate) return _evictions[(int)SentryEvictionOutcome.EvictionFailed]; } }

    public string Describe()
    {
        lock (_gate)
        {
            return "evicted=" + (_evictions[(int)SentryEvictionOutcome.EvictedThenLive] + _evictions[(int)SentryEvictionOutcome.EvictedThenDead])
                + " evictFailed=" + _evictions[(int)SentryEvictionOutcome.EvictionFailed]
                + " evictDeferred=" + _evictions[(int)SentryEvictionOutcome.Deferred]
                + " pinBack=" + _pins[(int)SentryPinRecovery.Reacquired]
                + " pinEnsure=" + _pins[(int)SentryPinRecovery.EnsuredFallback]
                + " pinLost=" + _pins[(int)SentryPinRecovery.Lost];
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            for (var i = 0; i < OutcomeCount; i++) _evictions[i] = 0;
            for (var i = 0; i < PinCount; i++) _pins[i] = 0;
        }
    }
}

public static class SentryEvictionPolicy
{
    /// <summary>
    /// First gate of the recovery: the eviction may only run when a decode slot
    /// is available right now; otherwise it is Deferred.
    /// </summary>
    public static bool TryReserveRetry(bool decodeSlotAvailable, out SentryEvictionOutcome outcome)
    {
        // Without a slot the outcome is Deferred. With one, NotAttempted only marks the
        // reservation and is never tallied.
        if (!decodeSlotAvailable)
        {
            outcome = SentryEvictionOutcome.Deferred;
            return false;
        }
        outcome = SentryEvictionOutcome.NotAttempted;
        return true;
    }

    /// <summary>Outcome of a retry that actually ran.</summary>
    public static SentryEvictionOutcome Complete(bool evictProved, bool retryAlive) =>
        !evictProved ? SentryEvictionOutcome.EvictionFailed
            : !retryAlive ? SentryEvictionOutcome.EvictedThenDead
                : SentryEvictionOutcome.EvictedThenLive;

    /// <summary>Every eviction that ran counts, even when its redecode stays dead.</summary>
    public static bool CountsAsEviction(SentryEvictionOutcome outcome) =>
        outcome == SentryEvictionOutcome.EvictedThenLive || outcome == SentryEvictionOutcome.EvictedThenDead;

    /// <summary>
    /// Only a proven eviction whose redecode stayed dead gives up. Deferred and EvictionFailed are
    /// not final.
    /// </summary>
    public static bool IsGiveUp(SentryEvictionOutcome outcome) =>
        outcome == SentryEvictionOutcome.EvictedThenDead;

    /// <summary>Outcomes the diagnostics line must surface on their own.</summary>
    public static bool IsTrouble(SentryEvictionOutcome outcome) =>
        outcome == SentryEvictionOutcome.Deferred || outcome == SentryEvictionOutcome.EvictionFailed;

    public static string Describe(SentryEvictionOutcome outcome) => outcome switch
    {
        SentryEvictionOutcome.Deferred => "evict-deferred/no-decode-slot",
        SentryEvictionOutcome.EvictionFailed => "evict-failed/key-still-cached",
        SentryEvictionOutcome.EvictedThenLive => "evicted/recovered",
        SentryEvictionOutcome.EvictedThenDead => "evicted/still-dead",
        _ => "not-attempted",
    };

    /// <summary>
    /// The pin decision, pure: a reacquired reference wins, then an ensured
    /// fallback, otherwise the pin is lost.
    /// </summary>
    public static SentryPinRecovery PinDecision(bool reacquired, bool ensureOk) =>
        reacquired ? SentryPinRecovery.Reacquired
        : ensureOk ? SentryPinRecovery.EnsuredFallback
        : SentryPinRecovery.Lost;

    /// <summary>
    /// Only Reacquired is quiet; an ensured fallback still warns.
    /// </summary>
    public static bool PinNeedsWarn(SentryPinRecovery pin) => pin != SentryPinRecovery.Reacquired;

    public static string DescribePin(SentryPinRecovery pin) => pin switch
    {
        SentryPinRecovery.Reacquired => "reacquired",
        SentryPinRecovery.EnsuredFallback => "fallback-ensured",
        _ => "lost",
    };
}
