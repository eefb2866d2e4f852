using System;

namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Per-slot decode budget for the flush queue. Each slot may spend at most
/// SentryFlushPolicy.MaxDecodeAttempts decodes, and the service order rotates
/// round-robin from the cursor. Pure so the policy is testable off-Unity.
/// </summary>
public sealed class SentryDecodeLedger
{
    private readonly int[] _decodes;
    private int _cursor;

    public SentryDecodeLedger(int slots)
    {
        // A negative slot count clamps to 0. With no slots, CanDecode is always false and
        // AllSlotsExhausted is true.
        Slots = slots < 0 ? 0 : slots;
        _decodes = new int[Slots];
    }

    public int Slots { get; }

    /// <summary>Round-robin start offset of the next service frame, rotated by
    /// <see cref="AdvanceCursor"/> with the number of entries actually served.</summary>
    public int Cursor => Slots == 0 ? 0 : _cursor % Slots;

    /// <summary>
    /// An out-of-range slot reads as 0 decodes.
    /// </summary>
    public int Decodes(int slot) => slot >= 0 && slot < Slots ? _decodes[slot] : 0;

    public int TotalDecodes
    {
        get
        {
            var total = 0;
            for (var i = 0; i < _decodes.Length; i++) total += _decodes[i];
            return total;
        }
    }

    public bool CanDecode(int slot) =>
        slot >= 0 && slot < Slots && _decodes[slot] < SentryFlushPolicy.MaxDecodeAttempts;

    /// <summary>True when every slot has spent its decode cap.</summary>
    public bool AllSlotsExhausted
    {
        get
        {
            for (var i = 0; i < _decodes.Length; i++) if (_decodes[i] < SentryFlushPolicy.MaxDecodeAttempts) return false;
            return true;
        }
    }

    public void RecordDecode(int slot)
    {
        // Out-of-range slots are ignored. The cap is not checked here; CanDecode is the gate.
        if (slot >= 0 && slot < Slots) _decodes[slot]++;
    }

    /// <summary>The index-th service slot for the current frame: rotate the
    /// round-robin by the cursor. No collection is allocated.</summary>
    public int Order(int index) => Slots <= 0 ? 0 : ((Cursor + index) % Slots + Slots) % Slots;

    /// <summary>Rotate the service order by the entries actually served this
    /// frame.</summary>
    public void AdvanceCursor(int served)
    {
        if (Slots <= 0 || served <= 0) return;
        // With 4 slots, cursor 3 and 2 served, the cursor becomes 1.
        _cursor = (_cursor + served) % Slots;
    }

    public void Reset()
    {
        Array.Clear(_decodes, 0, _decodes.Length);
        _cursor = 0;
    }
}

/// <summary>
/// Outcomes of the evict-then-redecode recovery for a resident texture that
/// reads back dead.
/// </summary>
public enum SentryEvictionOutcome
{
    /// <summary>No eviction was attempted.</summary>
    NotAttempted,
    /// <summary>No decode slot was available: the eviction is retried later.</summary>
    Deferred,
    /// <summary>The eviction could not be proved.</summary>
    EvictionFailed,
    /// <summary>Evicted and the redecode is proven alive.</summary>
    EvictedThenLive,
    /// <summary>Evicted, but the redecode stayed dead.</summary>
    EvictedThenDead,
}
