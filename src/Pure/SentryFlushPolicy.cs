namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Bounded-time write policy for the flush queue: a fast initial retry
/// (RetryIntervalSeconds) that backs off exponentially up to
/// MaxRetryIntervalSeconds, a per-entry decode cap
/// (<see cref="MaxDecodeAttempts"/>) and the verdicts that retire an entry.
/// </summary>
public static class SentryFlushPolicy
{
    /// <summary>Hard cap on concurrently held entries.</summary>
    public const int MaxEntries = 32;

    /// <summary>
    /// Base retry delay, doubled per attempt up to the cap below.
    /// </summary>
    public const double RetryIntervalSeconds = 0.1;
    public const double MaxRetryIntervalSeconds = 1.0;
    public const double GiveUpSeconds = 20.0;
    public const int MaxDecodeAttempts = 8;
    public const int MaxDecodesPerFrame = 2;

    /// <summary>
    /// Attempt 1 or less waits 0.1 s, then 0.2, 0.4 and 0.8. Attempt 5 would reach 1.6, so it
    /// returns the 1.0 cap.
    /// </summary>
    public static double RetryDelaySeconds(int attempt)
    {
        if (attempt <= 1) return RetryIntervalSeconds;
        var delay = RetryIntervalSeconds;
        for (var i = 1; i < attempt; i++)
        {
            delay *= 2.0;
            if (delay >= MaxRetryIntervalSeconds) return MaxRetryIntervalSeconds;
        }
        return delay;
    }

    /// <summary>A cache hit needs no decode; otherwise a decode is requested
    /// while the per-entry cap is not spent.</summary>
    public static bool ShouldRequestDecode(int decodesSpent, bool cacheHit)
    {
        if (cacheHit) return false;  // free path: no decode call will be made
        // A negative spent count is refused, as is a spent count of 8 or more.
        return decodesSpent >= 0 && decodesSpent < MaxDecodeAttempts;
    }

    /// <summary>A slot is filled once it was written and holds a live texture.</summary>
    public static bool IsSlotFilled(bool written, bool holdsLiveTexture) =>
        written && holdsLiveTexture;

    /// <summary>A write is proved when a live readback returns the written,
    /// non-zero texture id.</summary>
    public static bool WriteProved(bool readbackAlive, int readbackId, int writtenId)
    {
        // A written id of 0 never proves a write, even when the readback id is also 0.
        if (!readbackAlive || writtenId == 0) return false;
        return readbackId == writtenId;
    }

    public static SentryFlushVerdict Decide(int pendingSlots, double now, double deadline)
    {
        // Completion is checked before the deadline, so an entry with nothing pending completes
        // even when late.
        if (pendingSlots <= 0) return SentryFlushVerdict.Complete;
        // Reaching the deadline exactly counts as timed out.
        if (now >= deadline) return SentryFlushVerdict.TimedOut;
        return SentryFlushVerdict.Waiting;
    }

    /// <summary>Retire reason of a completed entry: written by us, or already
    /// written before we touched it.</summary>
    public static SentryFlushRetire CompleteReason(int writtenByUs) =>
        writtenByUs <= 0 ? SentryFlushRetire.AlreadyWritten : SentryFlushRetire.Written;

    /// <summary>
    /// Written, AlreadyWritten and MaterialGone retire an entry without counting as failures.
    /// </summary>
    public static bool IsFailure(SentryFlushRetire reason) =>
        reason == SentryFlushRetire.TimedOut || reason == SentryFlushRetire.Exception || reason == SentryFlushRetire.Rejected;
}
