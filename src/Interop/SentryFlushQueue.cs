using System;
using System.Collections.Generic;
using JalvaTor.SentrySkinCompat.Pure;
using Skins.Manifest;
using UnityEngine;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// The frame-driven deferred texture-write queue: one entry per (holder, owner token), ticked each frame
/// within a shared decode budget. A tick writes only into the material its entry tracks, and an entry is
/// retired once every slot is filled, its deadline passes or its material is gone.
/// </summary>
internal static class SentryFlushQueue
{
    /// <summary>Where one slot stands while its owner entry waits: written, or still waiting to be decoded.</summary>
    private sealed class SlotWork
    {
        public string Slot = string.Empty;
        public Texture2DProperty? Property;
        public string CacheKey = string.Empty;
        public string LoadPath = string.Empty;
        public bool Written;
        /// <summary>
        /// True when this queue wrote the slot itself. Settlement reports this so the log says who put the
        /// texture there.
        /// </summary>
        public bool WrittenByUs;
        /// <summary>How many times the atlas was evicted and re-decoded for this slot.</summary>
        public int Evictions;
    }

    /// <summary>
    /// One tracked owner: the key pair is (holderId, owner token). The supersedes count is reported once
    /// per session, not per entry.
    /// </summary>
    private sealed class Entry : ISentryQueuePayload
    {
        public int HolderId { get; }
        public object Token { get; }
        /// <summary>The instance id of the material whose texture slots this entry writes; 0 once it is gone.</summary>
        public int TextureId => MaterialIdOf(Material);
        public Material? Material;
        /// <summary>
        /// The renderer that holds the owner token: settlement reads ITS shared material instead of assuming
        /// the enqueued Material (a re-point makes the two differ).
        /// </summary>
        public MeshRenderer? Renderer;
        public string RendererName { get; set; } = string.Empty;
        public string GroupGuid { get; set; } = string.Empty;
        public string GroupFolder { get; set; } = string.Empty;
        public readonly List<SlotWork> Slots = new(8);
        public int SlotCount => Slots.Count;
        public double Deadline { get; set; }
        public double NextTry { get; set; }
        public int Ticks { get; set; }
        public int Supersedes { get; set; }
        /// <summary>
        /// Placeholder until slots exist; it is replaced whenever the slot rows are built or
        /// rebuilt.
        /// </summary>
        public SentryDecodeLedger Ledger = new(0);
        public readonly SentryKeySourceTally KeySources = new();
        public bool Retired { get; set; }

        public Entry(int holderId, object token)
        {
            HolderId = holderId;
            Token = token;
        }
    }

    /// <summary>
    /// Guards Table only. The logged-key sets use their own locks, while the once flags and
    /// _rotation are plain statics.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>At most 32 owners, each keyed by its material instance id.</summary>
    private static readonly SentryFlushTable Table =
        new(static payload => MaterialIdOf(((Entry)payload).Material), SentryFlushPolicy.MaxEntries);
    private static readonly SentryFlushTally Tally = new();
    private static readonly SentryRecoveryTally Recovery = new();
    /// <summary>
    /// Start index for the next Tick, stored already reduced by the entry count it was computed
    /// with.
    /// </summary>
    private static int _rotation;
    private static bool _duplicateOwnerLogged;
    private static bool _ownerKeptLogged;
    private static bool _rejectedLogged;
    private static bool _supersededLogged;
    /// <summary>
    /// Pin-recovery lines already written this session, keyed group|renderer|cacheKey: after a loss the
    /// successful re-pin repeats on every later refill of the same slot, so this log stays bounded.
    /// </summary>
    private static readonly HashSet<string> LoggedPinRecovery = new(StringComparer.Ordinal);
    /// <summary>
    /// Eviction-trouble lines already written this session, keyed group|renderer|cacheKey: a refused or
    /// failed eviction is surfaced once per group+renderer+key instead of being swallowed.
    /// </summary>
    private static readonly HashSet<string> LoggedEvictTrouble = new(StringComparer.Ordinal);
    /// <summary>How many texture decodes one tick may pay, across all owners - a budget of exactly 2.</summary>
    private static readonly SentryFrameBudget DecodeBudget = new(SentryFlushPolicy.MaxDecodesPerFrame);
    /// <summary>
    /// Key-source adoptions already logged this session, keyed group|renderer|slot: one line that the
    /// decode registered (held) a different key than the one the digest probe offered.
    /// </summary>
    private static readonly HashSet<string> LoggedKeyAdopt = new(StringComparer.Ordinal);

    /// <summary>Owner entries still waiting.</summary>
    public static int PendingCount
    {
        get { lock (Gate) { return Table.Count; } }
    }

    /// <summary>How pending flushes are ending; read by the settlement lines and the state dump.</summary>
    public static SentryFlushTally Counters => Tally;

    /// <summary>The atlas-recovery counters; read by the settlement lines and the state dump.</summary>
    public static SentryRecoveryTally RecoveryCounters => Recovery;

    /// <summary>
    /// Adds the owner entry, or re-points an existing one (a material was re-created for the same holder, or
    /// the skin changed back before the fetch finished - both end with exactly one entry). The entry takes
    /// the new material and renderer; its slot work is rebuilt when the slot set changed, otherwise reset so
    /// the new material is written again. The supersedes lineage is reported once per session. Returns
    /// false when nothing is tracked.
    /// </summary>
    /// <param name="renderer">The renderer that holds the owner token (settlement reads its shared material).</param>
    /// <param name="groupDirectory">The group folder the slots' cache keys are derived from.</param>
    public static bool Enqueue(
        int holderId,
        object token,
        Material material,
        string groupGuid,
        string rendererName,
        MeshRenderer? renderer,
        Dictionary<string, Texture2DProperty> properties,
        string? groupDirectory,
        double now
    )
    {
        // Checked first: without the runner no tick would ever settle the entry, so the write is
        // refused before anything is tracked.
        if (!Plugin.CanQueueFlush)
        {
            const string Reason =
                "the FrameLease runner is not running (or could not be re-created), so nothing would tick this write";
            RecordRejection(holderId, groupGuid, Reason);
            return false;
        }

        // `material is null` checks the reference only. A destroyed material passes here and gets
        // id 0 from MaterialIdOf.
        if (token == null || material is null || properties == null || properties.Count == 0)
        {
            const string Reason = "no material or no texture property to write";
            RecordRejection(holderId, groupGuid, Reason);
            return false;
        }

        var request = new SentryQueueRequest(
            holderId,
            token,
            MaterialIdOf(material),
            CountUsableSlots(properties),
            rendererName,
            groupGuid,
            groupDirectory,
            now,
            deadlineSeconds: SentryFlushPolicy.GiveUpSeconds
        );
        string reason;
        lock (Gate)
        {
            var previousMaterialId = 0;
            // When the table hands back an existing entry, this callback reads its old material id
            // before RepointPayload overwrites Material, so the re-point line can show old -> new.
            var result = Table.Offer(in request, payload =>
                {
                    previousMaterialId = MaterialIdOf(((Entry)payload).Material);
                    RepointPayload((Entry)payload, material, renderer, properties!, groupDirectory);
                },
                out var placed,
                out var duplicatesDropped
            );
            // Duplicates are reported whatever the offer result is.
            if (duplicatesDropped > 0)
                ReportDuplicateOwnerOnce(holderId, rendererName, duplicatesDropped);
            switch (result)
            {
                case SentryOfferResult.Reused:
                    return true;
                case SentryOfferResult.Repointed:
                    ReportSupersededOnce(
                        holderId,
                        rendererName,
                        groupGuid,
                        previousMaterialId,
                        request.MaterialId,
                        ((Entry)placed).Supersedes
                    );
                    return true;
                case SentryOfferResult.Added:
                    var entry = new Entry(holderId, token) { Material = material, Renderer = renderer };
                    AddSlots(entry, properties, groupDirectory);
                    // The ledger is sized after the rows exist. The Entry default of 0 slots is
                    // only a placeholder.
                    entry.Ledger = new SentryDecodeLedger(entry.Slots.Count);
                    // A failed add falls through to the rejection below with the table-full
                    // reason.
                    if (Table.TryAdd(entry, in request))
                        return true;
                    reason = "flush table full (" + Table.Capacity.ToString() + " owners)";
                    break;
                default:
                    // Any result other than the two named rejections is reported as the table
                    // being full.
                    reason = result == SentryOfferResult.RejectedNoMaterial
                        ? "the material instance is not readable (null or destroyed)"
                        : result == SentryOfferResult.RejectedNoSlot
                            ? "no usable slot in the material target"
                            : "flush table full (" + Table.Capacity.ToString() + " owners)";
                    break;
            }
        }

        // Logging happens after the lock is released, and every path that reaches here has set
        // reason.
        RecordRejection(holderId, groupGuid, reason);
        return false;
    }

    /// <summary>Counts the non-null texture properties of a material target.</summary>
    private static int CountUsableSlots(Dictionary<string, Texture2DProperty> properties)
    {
        var count = 0;
        foreach (var pair in properties)
        {
            if (pair.Value != null)
                count++;
        }
        return count;
    }

    private static void AddSlots(
        Entry entry,
        Dictionary<string, Texture2DProperty> properties,
        string? groupDirectory
    )
    {
        foreach (var pair in properties)
        {
            if (pair.Value == null)
                continue;
            entry.Slots.Add(
                new SlotWork
                {
                    Slot = pair.Key,
                    Property = pair.Value,
                    CacheKey = SkinsLeaseAccessors.CacheKeyForLease(pair.Value, groupDirectory ?? string.Empty),
                    LoadPath = SkinsLeaseAccessors.LoadPathForFlush(pair.Value),
                }
            );
        }
    }

    private static void RepointPayload(
        Entry entry,
        Material material,
        MeshRenderer? renderer,
        Dictionary<string, Texture2DProperty> properties,
        string? groupDirectory
    )
    {
        entry.Material = material;
        entry.Renderer = renderer;

        var count = CountUsableSlots(properties);
        // The rows are kept only for the same slot set: the same count, and each slot still holds
        // the same property under the same cache key. Then they keep their load paths, eviction
        // counts and ledger, and only the written flags are reset below.
        var same = entry.Slots.Count == count;
        foreach (var slot in entry.Slots)
            same = same && properties.TryGetValue(slot.Slot, out var property) && ReferenceEquals(property, slot.Property)
                && slot.CacheKey == SkinsLeaseAccessors.CacheKeyForLease(property, groupDirectory ?? string.Empty);
        if (!same)
        {
            entry.Slots.Clear();
            AddSlots(entry, properties, groupDirectory);
            // A new set of un-ticked slots gets a new ledger so a prior tick's cursor and decode marks
            // cannot bind to the wrong offsets.
            entry.Ledger = new SentryDecodeLedger(entry.Slots.Count);
            return;
        }

        // Same slot set on a new material: reset what the tick proves from the material so the new one is
        // written again.
        for (var i = 0; i < entry.Slots.Count; i++)
        {
            entry.Slots[i].Written = false;
            entry.Slots[i].WrittenByUs = false;
        }
    }

    public static bool IsHeld(int holderId, object token)
    {
        lock (Gate)
            return Table.Find(holderId, token) != null;
    }

    /// <summary>
    /// Whether this write queue still OWNS the (holderId, token) pair, so a caller cannot clear state an
    /// in-flight write still needs.
    /// </summary>
    public static bool TokenStillHeld(int holderId, object token)
    {
        lock (Gate)
            return Table.TokenStillHeld(holderId, token);
    }

    /// <summary>
    /// One tick: every entry gets a turn in rotation order, with the whole tick paying at most 2 decodes
    /// (DecodeBudget). The rotation start advances past the entries that paid for a decode.
    /// </summary>
    public static void Tick()
    {
        List<Entry> snapshot;
        lock (Gate)
        {
            if (Table.Count == 0)
                return;
            // Entries are copied out under the lock and ticked outside it, so Retire can remove
            // them from the table while this loop still walks the copy.
            var live = Table.Snapshot();
            snapshot = new List<Entry>(live.Count);
            for (var i = 0; i < live.Count; i++)
                snapshot.Add((Entry)live[i]);
        }

        // One budget is shared by every entry in this tick. With 2 decodes and three entries that
        // each need one, the first two in rotation order decode and the third waits for a later
        // tick.
        DecodeBudget.Reset();
        var count = snapshot.Count;
        // The table can shrink between ticks, so the stored rotation is reduced modulo the live
        // count. For example, rotation 7 with 5 entries starts at index 2.
        var start = _rotation % count;
        var order = SentryTickRotation.Order(start, count);
        var now = NowSeconds();
        var processed = 0;
        for (var i = 0; i < order.Length; i++)
        {
            var entry = snapshot[order[i]];
            // A throwing entry is retired on its own, and the remaining entries still get their
            // turn in this tick.
            try
            {
                if (TickEntry(entry, now))
                    processed++;
            }
            catch (Exception e)
            {
                SentrySkinApplier.ReportInternalError(e);
                Retire(entry, SentryFlushRetire.Exception, e.GetType().Name + ": " + e.Message);
            }
        }

        // When no entry paid for a decode, the start is kept, so the same entries stay first until
        // they get a decode in.
        _rotation = processed > 0 ? SentryTickRotation.Advance(start, count, processed) : start;
    }

    /// <summary>Returns true when this entry paid for at least one decode this tick.</summary>
    private static bool TickEntry(Entry entry, double now)
    {
        if (now < entry.NextTry)
            return false;
        // Ticks is bumped and NextTry is set before any work, so the next retry time is already
        // fixed whatever this turn does below.
        entry.Ticks++;
        entry.NextTry = now + SentryFlushPolicy.RetryDelaySeconds(entry.Ticks);

        // `is null` catches a missing reference, while Unity's overloaded == also reports a
        // destroyed material as null. Either one retires the entry.
        if (entry.Material is null || entry.Material == null)
        {
            Retire(entry, SentryFlushRetire.MaterialGone, "material gone");
            return false;
        }

        var pending = 0;
        var filled = 0;
        var byUs = 0;
        List<string>? unfilled = null;
        var decodesThisTick = 0;
        var slotCount = entry.Slots.Count;
        for (var i = 0; i < slotCount; i++)
        {
            // The ledger decides the scan order of the slots.
            var index = entry.Ledger.Order(i);
            var slot = entry.Slots[index];
            var texturePresent = HasTexture(entry.Material, slot.Slot);
            if (SentryFlushPolicy.IsSlotFilled(slot.Written, texturePresent))
            {
                filled++;
                if (slot.WrittenByUs)
                    byUs++;
                continue;
            }

            // A material without this property has nothing to write: the slot counts as filled.
            if (!SafeHasProperty(entry.Material, slot.Slot))
            {
                slot.Written = true;
                filled++;
                continue;
            }

            var texture = SentryTextureAccess.TryGetAlive(slot.CacheKey);
            if (SentryFlushPolicy.ShouldRequestDecode(entry.Ledger.Decodes(index), texture is not null))
            {
                // Refuse the decode entirely when the recovery policy says this slot has had enough.
                // A reference test: a destroyed entry is still present in Skins' cache.
                var presentNow = SentryTextureAccess.TryGetCached(slot.CacheKey) is not null;
                var liveNow = texture is not null;
                if (SentryTextureRecovery.ShouldRefuseDecode(presentNow, liveNow, slot.Evictions))
                {
                    SentryTextureAccess.ReportGiveUpOnce(
                        slot.LoadPath ?? string.Empty,
                        SentryTextureRecovery.Describe(false, presentNow, liveNow, slot.Evictions),
                        slot.CacheKey
                    );
                }
                else if (DecodeBudget.TryTake(out _))
                {
                    // Only a decode the budget admitted is owed to the ledger.
                    entry.Ledger.RecordDecode(index);
                    decodesThisTick++;
                    // Options is nullable; a missing value decodes with its default.
                    var options = slot.Property!.Options;
                    texture = SentryTextureAccess.Resolve(
                        slot.LoadPath,
                        options.GetValueOrDefault(),
                        slot.CacheKey,
                        entry.GroupFolder,
                        slot.Evictions,
                        () =>
                        {
                            // Resolve calls this when it wants a second decode inside the same
                            // call. It draws from the same per-tick budget, so a refusal defers
                            // that decode to a later tick, and only a granted one is recorded on
                            // the ledger.
                            if (!DecodeBudget.TryTake(out _))
                                return false;
                            entry.Ledger.RecordDecode(index);
                            decodesThisTick++;
                            return true;
                        },
                        out var eviction,
                        out var keySource,
                        out var effectiveKey
                    );
                    // Order matters: the effective key is adopted before HandleEviction, so the
                    // re-pin and its log line use the key the decode registered, not the probed
                    // one.
                    entry.KeySources.Record(keySource);
                    AdoptEffectiveKey(entry, slot, keySource, effectiveKey);
                    HandleEviction(entry, slot, eviction);
                }
            }

            // A null or destroyed texture skips the write, so only a live atlas is ever set on the
            // material.
            if (SentryTextureBinder.IsAlive(texture) && WriteSlot(entry.Material, slot.Slot, texture))
            {
                slot.Written = true;
                slot.WrittenByUs = true;
                filled++;
                byUs++;
            }
            else
            {
                // Nothing written this tick: push the property's own apply another step and re-check the
                // slot on a later tick.
                try
                {
                    slot.Property!.Apply(entry.Material, slot.Slot, entry.Token);
                }
                catch
                {
                    // Back-pressure nudge only; the deadline and the next tick own the write.
                }

                // pending counts only the slots still unfilled after this tick, and it feeds the
                // verdict below.
                pending++;
                (unfilled ??= new List<string>(4)).Add(slot.Slot);
            }
        }

        // One cursor advance per tick.
        entry.Ledger.AdvanceCursor(decodesThisTick);

        // Built on every tick but logged only when this tick retires the entry, for example "3/4
        // slot(s) filled, 2 written by the compat plugin, 5 tick(s), ...".
        var settle =
            filled
            + "/"
            + slotCount
            + " slot(s) filled, "
            + byUs
            + " written by the compat plugin, "
            + entry.Ticks
            + " tick(s), "
            + entry.Ledger.TotalDecodes
            + " decode(s), keySource="
            + entry.KeySources.Describe()
            + ", "
            + Recovery.Describe()
            + (unfilled == null ? string.Empty : ", unfilled=[" + string.Join(",", unfilled) + "]");
        var verdict = SentryFlushPolicy.Decide(pending, now, entry.Deadline);
        switch (verdict)
        {
            case SentryFlushVerdict.Complete:
                Retire(entry, SentryFlushPolicy.CompleteReason(byUs), settle);
                // Even when retiring, this returns whether the tick paid for a decode, so the
                // rotation still counts it.
                return decodesThisTick > 0;
            case SentryFlushVerdict.TimedOut:
                Retire(entry, SentryFlushRetire.TimedOut, settle);
                return decodesThisTick > 0;
            default:
                return decodesThisTick > 0;
        }
    }

    /// <summary>
    /// Adopts the cache key the decode actually registered when it differs from the pinned one, so every
    /// later resolve, clear and proof of this slot uses it, and logs that adoption once. A null or empty
    /// effective key keeps the pinned key.
    /// </summary>
    private static void AdoptEffectiveKey(Entry entry, SlotWork slot, SentryKeySource source, string? effectiveKey)
    {
        // Ordinal comparison, so keys that differ only in case count as different and are adopted.
        if (string.IsNullOrEmpty(effectiveKey) || string.Equals(effectiveKey, slot.CacheKey, StringComparison.Ordinal))
            return;
        var previousKey = slot.CacheKey;
        slot.CacheKey = effectiveKey;
        LogKeyAdoptOnce(entry, slot, previousKey, source);
    }

    /// <summary>
    /// At most one adoption line per group+renderer+slot per session (bounded diagnosis, same keying as
    /// the pin and eviction lines).
    /// </summary>
    private static void LogKeyAdoptOnce(Entry entry, SlotWork slot, string? previousKey, SentryKeySource source)
    {
        var key = "keysource|" + entry.GroupGuid + "|" + entry.RendererName + "|" + slot.Slot;
        // Each once-per-session set has its own lock, because TickEntry runs outside Gate.
        lock (LoggedKeyAdopt)
        {
            // HashSet.Add returns false for a key already present, so the line is written at most
            // once per key.
            if (!LoggedKeyAdopt.Add(key))
                return;
        }

        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] texture key source="
                + SentryTextureRecovery.DescribeKeySource(source)
                + " for group '"
                + entry.GroupGuid
                + "' renderer='"
                + entry.RendererName
                + "' slot="
                + slot.Slot
                + ": probing/pinning key "
                + (previousKey ?? "<unresolved>")
                + " became "
                + (slot.CacheKey ?? "<unresolved>")
                + " (the key the decode registered), so the texture in use and the pinned key cannot separate"
                + " and the next idle sweep keeps it (D7-8). Logged once per group+renderer+slot."
        );
    }

    /// <summary>
    /// Handles one eviction outcome: a counted eviction spends the slot's budget and re-pins the group;
    /// an uncounted troubled one (deferred or failed) gets one warning line per group+renderer+key so a
    /// loss that nothing repairs is not swallowed.
    /// </summary>
    private static void HandleEviction(Entry entry, SlotWork slot, SentryEvictionOutcome eviction)
    {
        if (eviction == SentryEvictionOutcome.NotAttempted)
            return;
        // Every eviction outcome is recorded, counted or not, so the state dump can tell a proved
        // recovery from a cache loss that nothing repaired.
        Recovery.RecordEviction(eviction);
        // Uncounted outcomes leave slot.Evictions and the group pin untouched.
        if (!SentryEvictionPolicy.CountsAsEviction(eviction))
        {
            if (SentryEvictionPolicy.IsTrouble(eviction))
                LogEvictionTroubleOnce(entry, slot, eviction);
            return;
        }

        // Only counted evictions raise this number, which ShouldRefuseDecode weighs for this slot
        // on later ticks.
        slot.Evictions++;
        // Re-pin the freshly decoded atlas by its key first, falling back to a pin by group guid; both
        // outcomes are recorded so the log distinguishes "reacquired" from "lost".
        var byDigest = SentryGroupPins.Reacquire(entry.GroupGuid, slot.CacheKey);
        // Short-circuit: EnsureByGuid runs only when the re-pin by key failed.
        var reasserted = byDigest || SentryGroupPins.EnsureByGuid(entry.GroupGuid);
        var decision = SentryEvictionPolicy.PinDecision(byDigest, reasserted);
        Recovery.RecordPin(decision);
        if (SentryEvictionPolicy.PinNeedsWarn(decision))
            LogPinRecoveryOnce(entry, slot, decision);
    }

    /// <summary>At most one pin-recovery line per group+renderer+key per session.</summary>
    private static void LogPinRecoveryOnce(Entry entry, SlotWork slot, SentryPinRecovery pin)
    {
        var key = "pin|" + entry.GroupGuid + "|" + entry.RendererName + "|" + (slot.CacheKey ?? "<unresolved>");
        lock (LoggedPinRecovery)
        {
            if (!LoggedPinRecovery.Add(key))
                return;
        }

        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] group pin after eviction: "
                + SentryEvictionPolicy.DescribePin(pin)
                + " for group '"
                + entry.GroupGuid
                + "' renderer='"
                + entry.RendererName
                + "' slot="
                + slot.Slot
                + " key="
                + (slot.CacheKey ?? "<unresolved>")
                + " -- SentryGroupPins.Reacquire could not hold the freshly decoded atlas (no pin owner for that guid), so SentryGroupPins.Ensure was used as the fallback. If this line says 'lost' the atlas is unprotected and the next idle sweep can destroy it. Logged once per group+renderer+key."
        );
    }

    /// <summary>
    /// At most one eviction-trouble line per group+renderer+key per session, so a refused or failed
    /// eviction is diagnosable without a line per retried frame.
    /// </summary>
    private static void LogEvictionTroubleOnce(Entry entry, SlotWork slot, SentryEvictionOutcome eviction)
    {
        var key = "evict|" + entry.GroupGuid + "|" + entry.RendererName + "|" + (slot.CacheKey ?? "<unresolved>");
        lock (LoggedEvictTrouble)
        {
            if (!LoggedEvictTrouble.Add(key))
                return;
        }

        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] texture cache eviction: "
                + SentryEvictionPolicy.Describe(eviction)
                + " for group '"
                + entry.GroupGuid
                + "' renderer='"
                + entry.RendererName
                + "' slot="
                + slot.Slot
                + " key="
                + (slot.CacheKey ?? "<unresolved>")
                + " -- no eviction was counted and the slot retries on a later tick inside its deadline (a deferred eviction means the per-frame decode budget refused the second decode; a failed one means Unload did not remove the key). Logged once per group+renderer+key."
        );
    }

    private static bool HasTexture(Material material, string slot)
    {
        try
        {
            return SentryTextureBinder.IsAlive(material.GetTexture(slot));
        }
        catch
        {
            return false;
        }
    }

    private static bool SafeHasProperty(Material material, string slot)
    {
        try
        {
            return material.HasProperty(slot);
        }
        catch
        {
            return false;
        }
    }

    private static bool WriteSlot(Material material, string slot, Texture2D texture)
    {
        try
        {
            // The emissive slot needs the material keyword enabled.
            if (slot == "_EmissiveMap")
            {
                material.EnableKeyword("ENABLE_EMISSIVE");
            }

            material.SetTexture(slot, texture);
            // The write counts as PROVED only when reading the texture back returns a live texture carrying
            // this atlas's instance id; a write that cannot be proved back leaves the slot pending.
            var readback = material.GetTexture(slot);
            var readbackAlive = SentryTextureBinder.IsAlive(readback);
            var readbackId = readbackAlive ? readback!.GetInstanceID() : 0;
            return SentryFlushPolicy.WriteProved(readbackAlive, readbackId, texture.GetInstanceID());
        }
        catch (Exception e)
        {
            SentrySkinApplier.ReportInternalError(e);
            return false;
        }
    }

    /// <summary>
    /// At most one line per session for an offer that never became a tracked owner (no FrameLease runner,
    /// a null/absent material, or the capacity ceiling) - a renderer skinned in that window keeps the vanilla
    /// atlas with no other trace, so the rejection must be visible, but a re-creating material can offer many
    /// times and must not flood the log. Every rejection is counted.
    /// </summary>
    private static void RecordRejection(int holderId, string groupGuid, string reason)
    {
        Tally.Record(SentryFlushRetire.Rejected);
        // The tally above counts every rejection; only the log line is limited to the first one.
        if (_rejectedLogged)
            return;
        _rejectedLogged = true;
        const string NotQueuedLead = "[SentrySkinCompat] deferred texture write NOT queued (";
        const string NotQueuedTail =
            ": the renderer owner is released with"
            + " the holder, so those slots keep the vanilla atlas (black turret). Logged once per session.";
        Plugin.LogSource?.LogWarning(
            NotQueuedLead
                + reason
                + ") for holder instance "
                + holderId.ToString()
                + " group "
                + groupGuid
                + NotQueuedTail
        );
    }

    /// <summary>
    /// Once-per-session line for a re-point: the owner kept its single entry while its material instance
    /// changed.
    /// </summary>
    private static void ReportSupersededOnce(
        int holderId,
        string? rendererName,
        string? groupGuid,
        int previousMaterialId,
        int offeredMaterialId,
        int supersedes
    )
    {
        if (_supersededLogged)
            return;
        _supersededLogged = true;
        const string SupersededTail =
            "). The owner keeps ONE entry: the old material is not tracked any more and its pending rows are replaced, so nothing can delete the new material's pending write. The deadline is not extended. Logged once per session.";
        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] deferred texture write re-pointed at a new material instance (holder instance "
                + holderId.ToString()
                + " renderer='"
                + (rendererName ?? string.Empty)
                + "' group "
                + (groupGuid ?? string.Empty)
                + "): material #"
                + previousMaterialId.ToString()
                + " -> #"
                + offeredMaterialId.ToString()
                + " (re-point #"
                + supersedes.ToString()
                + SupersededTail
        );
    }

    /// <summary>Once-per-session warning when an owner token was found on several entries.</summary>
    private static void ReportDuplicateOwnerOnce(int holderId, string? rendererName, int dropped)
    {
        if (_duplicateOwnerLogged)
            return;
        _duplicateOwnerLogged = true;
        const string DuplicatesTail =
            "') and removed them without releasing the owner; one owner must have exactly one entry. Logged once per session.";
        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] flush queue found "
                + dropped.ToString()
                + " duplicate entr(y/ies) on one owner token (holder instance "
                + holderId.ToString()
                + " renderer='"
                + (rendererName ?? string.Empty)
                + DuplicatesTail
        );
    }

    private static int MaterialIdOf(Material? material)
    {
        try
        {
            // Null and destroyed materials map to 0. The table key and the re-point line use that
            // 0 for "no material".
            return SentryTextureBinder.IsAlive(material) ? material!.GetInstanceID() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The settlement reads THE RENDERER's current shared material (a successful re-point makes the
    /// enqueued reference stale) - and says "unreadable" when the renderer is gone. A null sharedMaterial
    /// reads as id 0.
    /// </summary>
    private static (bool RendererReadable, int MaterialId) ReadRendererMaterial(MeshRenderer? renderer)
    {
        try
        {
            // A gone renderer reads as unreadable; a live renderer with no shared material reads
            // (true, 0).
            if (!SentryTextureBinder.IsAlive(renderer))
                return (false, 0);
            return (true, MaterialIdOf(renderer!.sharedMaterial));
        }
        catch
        {
            return (false, 0);
        }
    }

    /// <summary>
    /// Releases every slot's ownership on its property - the FULL set, not just the slots this entry wrote.
    /// Never throws: a failed release is reported and the next slot is still released.
    /// </summary>
    private static void ReleasePendingSlots(Entry entry)
    {
        for (var i = 0; i < entry.Slots.Count; i++)
        {
            var slot = entry.Slots[i];
            try
            {
                slot.Property?.Release(entry.Token);
            }
            catch (Exception e)
            {
                SentrySkinApplier.ReportInternalError(e);
            }
        }
    }

    /// <summary>
    /// The single exit point: removes the entry and reports one settlement line (reason + outcome), with
    /// the failure outcomes at warning level.
    /// </summary>
    private static void Retire(Entry entry, SentryFlushRetire reason, string detail)
    {
        bool removed;
        bool tokenStillHeld;
        lock (Gate)
        {
            // Remove-then-check is load-bearing: the probe must not count this retiring entry as a holder.
            removed = Table.Remove(entry);
            tokenStillHeld = removed && Table.TokenStillHeld(entry.HolderId, entry.Token);
        }

        // An entry that is already gone from the table, removed by Clear or by an earlier Retire
        // of the same snapshot entry, is neither counted nor released a second time.
        if (!removed)
            return;
        Tally.Record(reason);

        // While another entry still holds the token nothing is released; otherwise the token and every
        // slot's ownership are released.
        if (tokenStillHeld)
            ReportOwnerKeptOnce(entry.HolderId, entry.RendererName);
        else
        {
            SentrySkinApplier.ReleaseToken(entry.Token, entry.HolderId);
            ReleasePendingSlots(entry);
        }
        // Settlement evidence: the tracked material instance and the RENDERER's CURRENT shared material
        // are different facts once a re-point replaced the enqueued one.
        var renderer = ReadRendererMaterial(entry.Renderer);
        var materialId = MaterialIdOf(entry.Material);
        var rendererVisibility = SentrySettleProof.Describe(renderer.RendererReadable, renderer.MaterialId, materialId);
        var message = "[SentrySkinCompat] deferred texture write settled ("
            + reason.ToString()
            + ": " + detail + ") for holder instance " + entry.HolderId.ToString()
            + " renderer='" + entry.RendererName + "' group " + entry.GroupGuid
            + " materialVisible=" + rendererVisibility + " materialId=" + materialId.ToString()
            + " [flush " + Tally.Describe() + "]";
        // Failure reasons log at warning level with the vanilla-atlas note; all other endings log
        // at info.
        if (SentryFlushPolicy.IsFailure(reason))
            Plugin.LogSource?.LogWarning(message + " -- unfilled slots keep the vanilla atlas on that material.");
        else
            Plugin.LogSource?.LogInfo(message);
    }

    private static double NowSeconds()
    {
        try
        {
            // realtimeSinceStartup keeps running while Time.timeScale is 0, so a game pause does
            // not stop deadlines or retry delays.
            return Time.realtimeSinceStartup;
        }
        catch
        {
            // A failed read yields 0, which keeps any entry whose NextTry lies ahead waiting
            // instead of ticking it.
            return 0.0;
        }
    }

    /// <summary>At most one line per session: a retire that had to keep a shared owner token alive (another entry, e.g. the newer material of a re-point, still needs it).</summary>
    private static void ReportOwnerKeptOnce(int holderId, string? rendererName)
    {
        if (_ownerKeptLogged)
            return;
        _ownerKeptLogged = true;
        const string KeptTail =
            "'). Nothing was released; the pending rows of the newer material are untouched. Logged once per session.";
        Plugin.LogSource?.LogWarning(
            "[SentrySkinCompat] a retired flush entry left its renderer owner token alive because another entry"
                + " still needs it (holder instance "
                + holderId.ToString()
                + " renderer='"
                + (rendererName ?? string.Empty)
                + KeptTail
        );
    }

    /// <summary>
    /// Drops every tracked entry without releasing anything and clears the recovery counters.
    /// </summary>
    public static void Clear()
    {
        lock (Gate)
        {
            // Clear releases no token or slot ownership. It keeps the flush tally, the rotation,
            // the once-per-session flags and the logged-key sets.
            Table.Clear();
        }

        // Cleared outside Gate, since Gate only guards the table.
        Recovery.Clear();
    }
}
