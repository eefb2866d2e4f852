using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Register leases, keyed by the stable discovery holder id rather
    /// than the gear object identity.
    ///
    /// Each holder may retain up to <see cref="MaxKeysPerHolder" />
    /// runtime keys under one group.
    ///
    /// Held behind its own lock rather than exposed as a bare static
    /// dictionary, so register and release may run on different threads.
    /// </summary>
    public sealed class SentryLeaseTable
    {
        /// <summary>
        /// Cap against runaway growth across repeated discovery passes.
        /// </summary>
        public const int MaxHolders = 64;

        /// <summary>
        /// Cap on the keys one holder may retain.
        /// </summary>
        public const int MaxKeysPerHolder = 16;

        /// <summary>
        /// One-key change: register the new key while retaining all
        /// keys already held for this holder.
        /// </summary>
        public LeaseRegisterResult Register(int holderId, string groupGuid, string? cacheKey)
        {
            // The read and the replace share one lock section (the lock is re-entrant), so a
            // concurrent Register cannot slip a key in between and have it released.
            lock (_gate)
            {
                IReadOnlyList<string> existing = KeysOf(holderId);
                var desired = new List<string>(existing.Count + 1);
                desired.AddRange(existing);
                // A null or empty key is ignored, so Register without a key only re-applies the group
                // rule.
                if (!string.IsNullOrEmpty(cacheKey) && !desired.Contains(cacheKey!))
                {
                    desired.Add(cacheKey!);
                }
                return ReplaceKeys(holderId, groupGuid, desired, exact: false);
            }
        }

        /// <summary>
        /// Reset: keep only the given key and release every previously
        /// retained key for that holder.
        /// </summary>
        public LeaseRegisterResult ResetTo(int holderId, string groupGuid, string? cacheKey)
        {
            // A null or empty key leaves the holder with no keys but keeps its entry and its
            // group.
            return ReplaceKeys(
                holderId,
                groupGuid,
                cacheKey is null ? Array.Empty<string>() : new[] { cacheKey },
                exact: true);
        }

        /// <summary>
        /// Replaces a holder's complete key-set under its one group. A
        /// group change (or an exact replacement) releases every old key.
        /// </summary>
        public LeaseRegisterResult ReplaceKeys(
            int holderId,
            string groupGuid,
            IReadOnlyList<string> cacheKeys,
            bool exact = false)
        {
            lock (_gate)
            {
                var release = new List<string>();
                bool added = false;
                // An unknown holder gets an entry even when no key is desired, so it counts toward
                // MaxHolders until Forget or Prune removes it.
                if (!_holders.TryGetValue(holderId, out HolderEntry? entry))
                {
                    // At the cap, the holder with the lowest id is evicted, not the least recently
                    // used one, and its keys go into this call's Release list. Example: with ids 3
                    // to 66 held, registering 70 evicts 3.
                    if (_holders.Count >= MaxHolders)
                    {
                        int? oldest = null;
                        foreach (int key in _holders.Keys)
                        {
                            oldest = oldest is null ? key : Math.Min(oldest.Value, key);
                        }
                        if (oldest is not null && _holders.TryGetValue(oldest.Value, out HolderEntry? evicted))
                        {
                            release.AddRange(evicted.Keys);
                            _holders.Remove(oldest.Value);
                        }
                    }

                    entry = new HolderEntry();
                    _holders[holderId] = entry;
                }

                // Keep only the capacity of unique desired keys. Overflow is
                // treated as stale and released now.
                var desired = new List<string>(MaxKeysPerHolder);
                if (cacheKeys is not null)
                {
                    // Example: with 16 keys already held, Register appends the new key as the
                    // 17th. The loop stops at 16, so the new key is neither held nor reported as
                    // Added.
                    for (int i = 0; i < cacheKeys.Count && desired.Count < MaxKeysPerHolder; i++)
                    {
                        string? key = cacheKeys[i];
                        if (!string.IsNullOrEmpty(key) && !desired.Contains(key!))
                        {
                            desired.Add(key!);
                        }
                    }
                }
                // Held keys missing from the desired list are released. For Register this never
                // happens, because desired starts from the held set.
                foreach (string key in entry.Keys)
                {
                    if (!desired.Contains(key))
                    {
                        release.Add(key);
                    }
                }

                // A group change releases every old key, including those carried over in desired.
                // Example: holding a and b under G1, Register(h, G2, c) leaves [c] and releases a
                // and b. An exact replacement keeps the keys it names.
                if (exact || !string.Equals(entry.GroupGuid, groupGuid, StringComparison.Ordinal))
                {
                    foreach (string key in entry.Keys)
                    {
                        if (!release.Contains(key) && !(exact && desired.Contains(key)))
                        {
                            release.Add(key);
                        }
                    }
                    entry.GroupGuid = groupGuid;
                }

                foreach (string key in desired)
                {
                    if (!entry.Keys.Contains(key))
                    {
                        entry.Keys.Add(key);
                        added = true;
                    }
                }
                // Removal runs after the adds, so for any key held before this call, release takes
                // precedence over desired.
                foreach (string key in release)
                {
                    entry.Keys.Remove(key);
                }

                // Held and Release are new lists, so callers can iterate them after the lock is
                // dropped.
                return new LeaseRegisterResult(
                    new List<string>(entry.Keys),
                    release,
                    added);
            }
        }

        /// <summary>
        /// Drops the holder's entry and returns the keys it still owned so a
        /// terminal retirement can still release them. After this returns the
        /// holder holds nothing, and a later register under the same id
        /// starts from an empty set.
        /// </summary>
        public IReadOnlyList<string> Forget(int holderId)
        {
            lock (_gate)
            {
                if (_holders.TryGetValue(holderId, out HolderEntry? entry))
                {
                    _holders.Remove(holderId);
                    return new List<string>(entry.Keys);
                }

                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Forgets every holder the predicate declares gone and returns
        /// the keys whose owner vanished with it.
        /// </summary>
        public IReadOnlyList<string> Prune(Func<int, bool> isAlive)
        {
            lock (_gate)
            {
                var stale = new List<int>();
                foreach (int holderId in _holders.Keys)
                {
                    // isAlive runs while the lock is held and the dictionary is being enumerated,
                    // so it must not call back into this table to change it.
                    if (!isAlive(holderId))
                    {
                        stale.Add(holderId);
                    }
                }

                var staleKeys = new List<string>();
                foreach (int holderId in stale)
                {
                    if (_holders.TryGetValue(holderId, out HolderEntry? entry))
                    {
                        staleKeys.AddRange(entry.Keys);
                        _holders.Remove(holderId);
                    }
                }

                return staleKeys;
            }
        }

        /// <summary>
        /// The keys a holder currently owns, or an empty list.
        /// </summary>
        public IReadOnlyList<string> KeysOf(int holderId)
        {
            lock (_gate)
            {
                if (!_holders.TryGetValue(holderId, out HolderEntry? entry))
                {
                    return Array.Empty<string>();
                }

                return new List<string>(entry.Keys);
            }
        }

        /// <summary>
        /// The group the holder's keys were registered under. Empty when
        /// the holder is unknown. Used with
        /// <see cref="SentryLeasePolicy.MustReleaseBeforeRegister" /> to tell
        /// whether a still-leased group has been switched away from.
        /// </summary>
        public string GroupOf(int holderId)
        {
            lock (_gate)
            {
                // An unknown holder and a holder registered with an empty group both read as
                // empty, which MustReleaseBeforeRegister treats as nothing leased.
                return _holders.TryGetValue(holderId, out HolderEntry? entry)
                    ? entry.GroupGuid
                    : string.Empty;
            }
        }

        public int HolderCount
        {
            get
            {
                lock (_gate)
                {
                    return _holders.Count;
                }
            }
        }

        public int KeyCount
        {
            get
            {
                lock (_gate)
                {
                    int total = 0;
                    foreach (HolderEntry entry in _holders.Values)
                    {
                        total += entry.Keys.Count;
                    }
                    return total;
                }
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _holders.Clear();
            }
        }

        private sealed class HolderEntry
        {
            public string GroupGuid = string.Empty;
            public List<string> Keys = new List<string>(MaxKeysPerHolder);
        }

        private readonly object _gate = new object();
        private readonly Dictionary<int, HolderEntry> _holders = new Dictionary<int, HolderEntry>();
    }

    /// <summary>
    /// Outcome of one table registration under its lock.
    /// </summary>
    public readonly struct LeaseRegisterResult
    {
        public LeaseRegisterResult(IReadOnlyList<string> held, IReadOnlyList<string> release, bool added)
        {
            Held = held;
            Release = release;
            Added = added;
        }

        /// <summary>
        /// Every key this holder owns after the operation.
        /// </summary>
        public IReadOnlyList<string> Held { get; }

        /// <summary>
        /// Keys the operation took out of this holder's set, or out of an
        /// evicted holder's set.
        /// </summary>
        public IReadOnlyList<string> Release { get; }

        /// <summary>
        /// True when the operation gave this holder a key it did not hold
        /// before.
        /// </summary>
        public bool Added { get; }
    }
}
