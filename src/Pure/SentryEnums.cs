namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>What SentryApplyPolicy.Decide answers for one holder: apply, or the first gate that refused.</summary>
    public enum SentryDecision
    {
        Apply,
        SkipNotSentry,
        SkipSelectionMissing,
        SkipSelectionMismatch,
        SkipGroupUnavailable,
        SkipNoRenderers,
        SkipNoMeshTarget,
        SkipMeshTargetUnresolved,
        SkipAlreadyApplied,
    }

    /// <summary>The verdict on a pass that applied its group, from SentryApplyPolicy.ClassifyOutcome.</summary>
    public enum SentryApplyOutcome
    {
        Unproven,
        Proven,
        ProvenAlreadyTarget,
    }

    /// <summary>How a SKIP receipt is budgeted: not logged, logged once per stable state, or a diagnostic.</summary>
    public enum SkipReceiptClass
    {
        None,
        StableState,
        Diagnostic,
    }

    /// <summary>What one texture slot needs, from SentryTextureBinding.Decide.</summary>
    public enum SentryBindAction
    {
        Ok,
        WriteFromCache,
        QueueDecode,
        NoSlot,
    }

    /// <summary>Which path's cache key a decode uses.</summary>
    public enum SentryKeySource
    {
        Raw,
        Rooted,
        Mismatch,
        Unresolved,
    }

    /// <summary>How a slot whose decoded texture died is recovered, from SentryTextureRecovery.Decide.</summary>
    public enum SentryRecoveryAction
    {
        UseDecoded,
        UseCacheEntry,
        EvictAndDecode,
        GiveUp,
    }

    /// <summary>Why a flush-queue entry was retired; SentryFlushTally counts them by value.</summary>
    public enum SentryFlushRetire
    {
        Written,
        AlreadyWritten,
        MaterialGone,
        TimedOut,
        Exception,
        Rejected,
    }

    /// <summary>Where a flush-queue entry stands after a tick.</summary>
    public enum SentryFlushVerdict
    {
        Complete,
        TimedOut,
        Waiting,
    }

    /// <summary>The answer of SentryFlushTable.Offer.</summary>
    public enum SentryOfferResult
    {
        Added,
        Reused,
        Repointed,
        RejectedNoMaterial,
        RejectedNoSlot,
        RejectedFull,
    }

    /// <summary>The outcome of one SkinsConfigReflection read.</summary>
    public enum ReflectionReadStatus
    {
        Ok,
        DeclaringTypeUnavailable,
        MemberNotFound,
        ValueNull,
        Threw,
    }

    /// <summary>
    /// Answers which skin group the user selected for a gear, and where that answer came from (or
    /// why there is none).
    /// </summary>
    public delegate bool SelectionLookup(uint gearPersistentId, out string groupGuid, out string selectionSource);
}
