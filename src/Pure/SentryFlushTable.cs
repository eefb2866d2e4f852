using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// View of one queued entry as the queue policy sees it. The flush host owns
/// renderer / material references; the table works from this view alone.
/// </summary>
public interface ISentryQueuePayload
{
    int HolderId { get; }
    object? Token { get; }
    int TextureId { get; }
    string RendererName { get; set; }
    string GroupGuid { get; set; }
    string GroupFolder { get; set; }
    int Ticks { set; }
    double NextTry { set; }
    double Deadline { get; set; }
    int Supersedes { get; set; }
    bool Retired { get; set; }
}

/// <summary>
/// Request shape for <see cref="SentryFlushTable.Offer"/>: holder identity, the
/// identity token, material, slot count, renderer, group, folder and deadline.
/// </summary>
public readonly struct SentryQueueRequest
{
    public SentryQueueRequest(int holderId, object? token, int materialId, int slotCount,
        string? rendererName, string? groupGuid, string? groupFolder, double now, double deadlineSeconds)
    {
        HolderId = holderId;
        Token = token;
        MaterialId = materialId;
        SlotCount = slotCount;
        RendererName = rendererName ?? string.Empty;
        GroupGuid = groupGuid ?? string.Empty;
        GroupFolder = groupFolder ?? string.Empty;
        Now = now;
        DeadlineSeconds = deadlineSeconds;
    }

    public int HolderId { get; }
    public object? Token { get; }
    public int MaterialId { get; }
    public int SlotCount { get; }
    public string RendererName { get; }
    public string GroupGuid { get; }
    public string GroupFolder { get; }
    public double Now { get; }
    public double DeadlineSeconds { get; }
}

/// <summary>
/// Queue management for the flush channel: one queued state per holder +
/// identity token, bounded capacity, duplicate collapse, and removal by
/// payload or holder. Removed payloads are stamped Retired.
/// Pure over <see cref="ISentryQueuePayload"/> so queue policy is testable
/// off-Unity.
/// </summary>
public sealed class SentryFlushTable
{
    /// <summary>
    /// Supplied by the host because the payload view does not expose its material.
    /// </summary>
    private readonly Func<ISentryQueuePayload, int> _materialIdOf;
    private readonly List<ISentryQueuePayload> _entries;

    public SentryFlushTable(Func<ISentryQueuePayload, int> materialIdOf, int capacity = SentryFlushPolicy.MaxEntries)
    {
        _materialIdOf = materialIdOf ?? throw new ArgumentNullException(nameof(materialIdOf));
        // A negative capacity clamps to 0. New rows are then always RejectedFull, and TryAdd is
        // always false.
        Capacity = capacity < 0 ? 0 : capacity;
        _entries = new List<ISentryQueuePayload>(Capacity);
    }

    public int Capacity { get; }
    public int Count => _entries.Count;

    /// <summary>Copy for callers that must mutate or release entries while
    /// walking.</summary>
    public IReadOnlyList<ISentryQueuePayload> Snapshot() => new List<ISentryQueuePayload>(_entries);

    public ISentryQueuePayload? Find(int holderId, object? token)
    {
        // A null token never matches.
        if (token is null) return null;
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            // Tokens match by reference, so two distinct token objects are separate entries even
            // for one holder.
            if (entry.HolderId == holderId && ReferenceEquals(entry.Token, token)) return entry;
        }
        return null;
    }

    public bool TokenStillHeld(int holderId, object? token) => Find(holderId, token) is not null;

    /// <summary>
    /// Added only reports that there is room; nothing is inserted until the caller passes the
    /// payload to TryAdd.
    /// </summary>
    public SentryOfferResult Offer(in SentryQueueRequest request,
        Action<ISentryQueuePayload>? repoint, out ISentryQueuePayload? entry, out int droppedDuplicates)
    {
        entry = null;
        droppedDuplicates = 0;
        // A missing token is refused as RejectedNoMaterial.
        if (request.Token is null) return SentryOfferResult.RejectedNoMaterial;

        ISentryQueuePayload exactMatch = null;
        ISentryQueuePayload first = null;
        List<ISentryQueuePayload> extras = null;
        for (var i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            if (e.HolderId != request.HolderId || !ReferenceEquals(e.Token, request.Token)) continue;
            first ??= e;
            // The first matching row is tracked separately, and every later row of the same holder
            // and token goes to extras.
            if (first != e) (extras ??= new List<ISentryQueuePayload>(1)).Add(e);
            // Identical-token repeats converge on the row queued for THIS
            // material, not on an earlier row queued for another material.
            if (exactMatch is null && request.MaterialId != 0 && _materialIdOf(e) == request.MaterialId) exactMatch = e;
        }

        if (exactMatch is not null)
        {
            // Every other row of the same holder + token collapses into the match.
            droppedDuplicates += DropExtras(extras, first, exactMatch);
            entry = exactMatch;
            return SentryOfferResult.Reused;
        }

        if (first is not null)
        {
            if (request.MaterialId == 0) return SentryOfferResult.RejectedNoMaterial;
            // All refusals fire before any mutation - including the duplicate
            // collapse - so a refused repeat leaves the existing rows intact.
            if (request.SlotCount <= 0) return SentryOfferResult.RejectedNoSlot;
            // First is the row kept here, so only the extras are removed.
            droppedDuplicates += DropExtras(extras, null, first);
            // Repoint sees the row after duplicates are gone and before its names change.
            repoint?.Invoke(first);
            first.RendererName = request.RendererName;
            first.GroupGuid = request.GroupGuid;
            first.GroupFolder = request.GroupFolder;
            // Retries restart immediately, but the deadline is not extended. Supersedes counts how
            // often the row was repointed.
            first.Ticks = 0;
            first.NextTry = 0;
            first.Supersedes++;
            entry = first;
            return SentryOfferResult.Repointed;
        }

        // Capacity is checked only for new rows; Reused and Repointed need no room.
        if (_entries.Count >= Capacity) return SentryOfferResult.RejectedFull;
        return SentryOfferResult.Added;
    }

    /// <summary>Enqueue one payload. A second add with the same (holder, token)
    /// is rejected, so a payload occupies exactly one queue slot.</summary>
    public bool TryAdd(ISentryQueuePayload payload, in SentryQueueRequest request)
    {
        // These mirror Offer's refusals, and the payload's own holder and token must also match
        // the request.
        if (payload is null || request.Token is null || request.MaterialId == 0 || request.SlotCount <= 0) return false;
        if (!ReferenceEquals(payload.Token, request.Token) || payload.HolderId != request.HolderId) return false;
        if (_entries.Count >= Capacity || Find(request.HolderId, request.Token) is not null) return false;
        payload.RendererName = request.RendererName;
        payload.GroupGuid = request.GroupGuid;
        payload.GroupFolder = request.GroupFolder;
        payload.Ticks = 0;
        payload.NextTry = 0;
        // A reused payload row starts fresh instead of inheriting the previous
        // occupant's counter and retired stamp.
        payload.Supersedes = 0;
        payload.Retired = false;
        // The deadline is absolute: request time plus the allowed seconds.
        payload.Deadline = request.Now + request.DeadlineSeconds;
        _entries.Add(payload);
        return true;
    }

    /// <summary>Remove one payload by reference equality. After removal the payload is
    /// free for reuse and TryAdd will accept it again.</summary>
    public bool Remove(ISentryQueuePayload payload)
    {
        if (payload is null) return false;
        if (!_entries.Remove(payload)) return false;
        // A caller that captured this payload before removal must skip it.
        payload.Retired = true;
        return true;
    }

    /// <summary>Remove every payload of one holder. Returns the number removed.</summary>
    public int RemoveAll(int holderId)
    {
        var removed = 0;
        // The walk is in reverse, so RemoveAt never skips the row that shifts into place.
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            if (_entries[i].HolderId != holderId) continue;
            _entries[i].Retired = true;
            _entries.RemoveAt(i);
            removed++;
        }
        return removed;
    }

    public void Clear()
    {
        // Stamp the rows we are discarding: a caller may still hold them.
        for (var i = 0; i < _entries.Count; i++) _entries[i].Retired = true;
        _entries.Clear();
    }

    private int DropExtras(List<ISentryQueuePayload> extras, ISentryQueuePayload first, ISentryQueuePayload keep)
    {
        var dropped = 0;
        if (extras is not null)
        {
            for (var i = 0; i < extras.Count; i++)
            {
                if (!ReferenceEquals(extras[i], keep) && _entries.Remove(extras[i])) dropped++;
            }
        }
        // First never appears in extras, so it is dropped here unless it is the kept row.
        if (first is not null && !ReferenceEquals(first, keep) && _entries.Remove(first)) dropped++;
        return dropped;
    }
}
