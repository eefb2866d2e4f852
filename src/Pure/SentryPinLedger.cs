using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// The bookkeeping behind the transactional group pins: a bounded set of pinned groups and the cache keys each
    /// pinned group holds.
    /// </summary>
    public sealed class SentryPinLedger
    {
        private readonly int _maxGroups;
        private readonly HashSet<string> _pinned = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _keys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private int _pendingAcquired;
        private string? _pendingGroup;

        public SentryPinLedger(int maxGroups)
        {
            // Clamped so a zero or negative limit still lets one group pin.
            _maxGroups = maxGroups < 1 ? 1 : maxGroups;
        }

        public int MaxGroups => _maxGroups;
        public int PinnedCount => _pinned.Count;

        public bool IsPinned(string guid) => guid is not null && _pinned.Contains(guid);

        /// <summary>Whether a NEW group could pin right now. Re-pinning an existing group is never refused.</summary>
        public bool CanPin(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            return _pinned.Contains(guid) || _pinned.Count < _maxGroups;
        }

        /// <summary>
        /// Opens a pending pin only for a new group within the limit. An already pinned group is
        /// refused here even though CanPin accepts it. Any earlier uncommitted pending group is
        /// replaced, not committed.
        /// </summary>
        public bool Begin(string guid)
        {
            if (!CanPin(guid) || IsPinned(guid))
            {
                return false;
            }
            // The group is not pinned here, so any keys it has are left by an aborted or failed
            // earlier attempt and must not join this pin.
            _keys.Remove(guid);
            _pendingGroup = guid;
            _pendingAcquired = 0;
            return true;
        }

        public void RecordAcquired()
        {
            if (_pendingGroup is null)
            {
                return;
            }
            _pendingAcquired++;
        }

        /// <summary>
        /// Keys go straight into the group's list while the pin is still pending, and a key
        /// recorded twice is kept once.
        /// </summary>
        public void RecordKey(string key)
        {
            if (_pendingGroup is null || string.IsNullOrEmpty(key))
            {
                return;
            }
            if (!_keys.TryGetValue(_pendingGroup, out List<string>? list))
            {
                list = new List<string>(4);
                _keys[_pendingGroup] = list;
            }
            if (!list.Contains(key))
            {
                list.Add(key);
            }
        }

        public IReadOnlyList<string> KeysOf(string guid)
        {
            return guid is not null && _keys.TryGetValue(guid, out List<string>? list) ? list : Array.Empty<string>();
        }

        public bool Forget(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            // Keys are dropped even when the group was not pinned; the return value reports only
            // whether a pin was removed.
            _keys.Remove(guid);
            return _pinned.Remove(guid);
        }

        /// <summary>
        /// Re-asserts the pin's claim. Returns <c>false</c> once a key is gone and the pin has been forgotten.
        /// </summary>
        public bool Reverify(string guid, Func<string, bool> isResident)
        {
            if (!IsPinned(guid))
            {
                return false;
            }
            // With no residency check, every key counts as resident.
            if (isResident is null)
            {
                return true;
            }
            IReadOnlyList<string> keys = KeysOf(guid);
            for (int i = 0; i < keys.Count; i++)
            {
                bool resident;
                try
                {
                    resident = isResident(keys[i]);
                }
                catch
                {
                    // A check that throws counts the key as gone.
                    resident = false;
                }
                if (!resident)
                {
                    // One missing key releases the whole group and all its keys.
                    Forget(guid);
                    return false;
                }
            }
            return true;
        }

        public bool Commit()
        {
            // Pending state is cleared before the checks, so a failed commit also ends the
            // transaction.
            string? group = _pendingGroup;
            int acquired = _pendingAcquired;
            _pendingGroup = null;
            _pendingAcquired = 0;
            // A group that acquired nothing is never pinned.
            if (group is null || acquired <= 0)
            {
                return false;
            }
            return _pinned.Add(group);
        }

        public void Abort()
        {
            _pendingGroup = null;
            _pendingAcquired = 0;
        }

        public int PendingAcquired => _pendingAcquired;
        public string? PendingGroup => _pendingGroup;

        public void Clear()
        {
            _pinned.Clear();
            _keys.Clear();
            // Also drops any pending transaction.
            Abort();
        }
    }
}
