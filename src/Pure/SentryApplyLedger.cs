using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Check never returns Unreadable. The value exists for callers that could not read the renderer at
/// all.
/// </summary>
public enum SentryRendererGate
{
    Applicable,
    NoMeshFilter,
    NullSharedMesh,
    NullMaterial,
    Unreadable,
}

/// <summary>
/// Classifies a renderer by the pieces a Skins group needs: a MeshFilter, a
/// shared mesh and a material. Applicable means a Skins group can still change
/// this renderer; the other values name the first missing piece.
/// </summary>
public static class SentryApplyGate
{
    public static SentryRendererGate Check(bool hasMeshFilter, bool hasSharedMesh, bool hasMaterial)
    {
        // The checks run in a fixed order and report the first missing piece, so a renderer
        // lacking both filter and mesh reports NoMeshFilter.
        if (!hasMeshFilter) return SentryRendererGate.NoMeshFilter;
        if (!hasSharedMesh) return SentryRendererGate.NullSharedMesh;
        if (!hasMaterial) return SentryRendererGate.NullMaterial;
        return SentryRendererGate.Applicable;
    }

    public static bool IsApplicable(SentryRendererGate gate) => gate == SentryRendererGate.Applicable;

    public static string Describe(SentryRendererGate gate) => gate switch
    {
        SentryRendererGate.NoMeshFilter => "no MeshFilter",
        SentryRendererGate.NullSharedMesh => "null sharedMesh",
        SentryRendererGate.NullMaterial => "null material",
        SentryRendererGate.Unreadable => "unreadable renderer",
        _ => "applicable",
    };
}

/// <summary>
/// Idempotency ledger for one sentry apply pass. Keyed by holder InstanceId; each
/// entry records the group guid it was applied with, compared case-insensitively.
/// Pure so it is testable without a Unity Object.
///
/// Lifecycle:
/// - IsApplied() gates a holder-wide skip only.
/// - MarkApplied() records a pass that proved its group was applied.
/// - Forget() drops the holder's entry.
///
/// Bounded with FIFO eviction so a session-length holder churn cannot grow it
/// without bound; Capacity is in holder instances.
/// </summary>
public sealed class SentryApplyLedger
{
    public const int Capacity = 128;
    public const double DefaultMaxAgeSeconds = 600.0;

    private readonly Dictionary<int, Entry> _entries = new();
    private readonly Queue<int> _order = new();

    public int Count => _entries.Count;

    public bool IsApplied(int instanceId, string groupGuid, double nowSeconds, double maxAgeSeconds)
    {
        // A null guid never matches and is never recorded.
        if (groupGuid is null) return false;
        if (!_entries.TryGetValue(instanceId, out var entry)) return false;
        if (!string.Equals(entry.GroupGuid, groupGuid, StringComparison.OrdinalIgnoreCase)) return false;
        // A maxAgeSeconds of zero or less disables the age check. An expired entry is removed on
        // read, so the next MarkApplied records it afresh.
        if (maxAgeSeconds > 0 && nowSeconds - entry.AppliedAtSeconds > maxAgeSeconds)
        {
            _entries.Remove(instanceId);
            return false;
        }
        return true;
    }

    /// <summary>Overload with no age bound.</summary>
    public bool IsApplied(int instanceId, string groupGuid) => IsApplied(instanceId, groupGuid, 0, 0);

    /// <summary>Record an application. Re-marking the same (instance, group) is a no-op.</summary>
    public bool MarkApplied(int instanceId, string groupGuid, double nowSeconds)
    {
        if (groupGuid is null) return false;
        // Re-marking the same group returns false and keeps the original timestamp. A different
        // group overwrites the entry and refreshes its time.
        if (IsApplied(instanceId, groupGuid, 0, 0)) return false;
        // Only new ids are enqueued, so a re-mark with another group keeps its original FIFO
        // position. A new id first clears dead ids, such as its own expired place, from the queue.
        if (!_entries.ContainsKey(instanceId))
        {
            RebuildQueue();
            _order.Enqueue(instanceId);
        }
        _entries[instanceId] = new Entry { GroupGuid = groupGuid, AppliedAtSeconds = nowSeconds };
        // Oldest-first eviction: the 129th distinct id evicts the first one enqueued. A dequeued
        // id that is already gone removes nothing, so the loop continues.
        while (_entries.Count > Capacity && _order.Count > 0)
        {
            var evicted = _order.Dequeue();
            _entries.Remove(evicted);
        }
        return true;
    }

    public bool MarkApplied(int instanceId, string groupGuid) => MarkApplied(instanceId, groupGuid, 0);

    public bool Forget(int instanceId)
    {
        if (!_entries.Remove(instanceId)) return false;
        // The rebuild drops the forgotten id and any repeated or dead ids, so the queue holds each
        // live id once.
        RebuildQueue();
        return true;
    }

    private void RebuildQueue()
    {
        if (_order.Count == 0) return;
        var keep = _order.ToArray();
        _order.Clear();
        var seen = new HashSet<int>();
        foreach (var id in keep)
        {
            if (_entries.ContainsKey(id) && seen.Add(id)) _order.Enqueue(id);
        }
    }

    /// <summary>Drop entries older than maxAgeSeconds. Returns how many were removed.</summary>
    public int Prune(double nowSeconds, double maxAgeSeconds)
    {
        // A maxAgeSeconds of zero or less means no bound, and nothing is pruned.
        if (maxAgeSeconds <= 0 || _entries.Count == 0) return 0;
        List<int>? stale = null;
        foreach (var pair in _entries)
        {
            // The comparison is strict: an entry applied at 0 with max 600 still survives at 600.
            if (nowSeconds - pair.Value.AppliedAtSeconds > maxAgeSeconds)
            {
                (stale ??= new List<int>()).Add(pair.Key);
            }
        }
        if (stale is null) return 0;
        foreach (var id in stale) _entries.Remove(id);
        PruneDeadQueueEntries();
        return stale.Count;
    }

    public void Clear()
    {
        _entries.Clear();
        _order.Clear();
    }

    private void PruneDeadQueueEntries()
    {
        // Dead ids are dropped only from the head. The loop stops at the first live id.
        while (_order.Count > 0 && !_entries.ContainsKey(_order.Peek()))
        {
            _order.Dequeue();
        }
    }

    /// <summary>
    /// One proved application. Carried with its timestamp so Prune can drop
    /// stale entries.
    /// </summary>
    private struct Entry
    {
        public string GroupGuid;
        public double AppliedAtSeconds;
    }
}
