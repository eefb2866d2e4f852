using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// [holderId -> rendererId -> owner token].
    ///
    /// The owner is an opaque token, allocated on first registration and
    /// handed back unchanged on every later lookup: the token, not the
    /// renderer id, is what carries state across passes.
    /// </summary>
    public sealed class SentryOwnerTable
    {
        /// <summary>
        /// Cap on the number of holders tracked.
        /// </summary>
        public const int MaxHolders = 64;

        /// <summary>
        /// Cap on the number of renderer owners per holder.
        /// </summary>
        public const int MaxOwnersPerHolder = 64;

        private readonly object _gate = new object();

        private readonly Dictionary<int, Dictionary<int, object>> _holders =
            new Dictionary<int, Dictionary<int, object>>();

        /// <summary>
        /// The owner token for a renderer, allocating one on first use.
        /// Returns null for a zero renderer id or when a cap is reached.
        /// </summary>
        public object? OwnerFor(int holderId, int rendererId)
        {
            // A zero renderer id gets no token and allocates nothing.
            if (rendererId == 0)
            {
                return null;
            }
            lock (_gate)
            {
                if (_holders.TryGetValue(holderId, out Dictionary<int, object>? owners))
                {
                    if (owners.TryGetValue(rendererId, out object? existing))
                    {
                        return existing;
                    }
                    // At the cap a new renderer gets null rather than evicting an existing owner.
                    // Renderers already registered keep their tokens.
                    if (owners.Count >= MaxOwnersPerHolder)
                    {
                        return null;
                    }
                }
                else
                {
                    // A new holder is refused at MaxHolders without eviction, unlike
                    // SentryLeaseTable, which evicts its lowest holder id.
                    if (_holders.Count >= MaxHolders)
                    {
                        return null;
                    }
                    owners = new Dictionary<int, object>();
                    _holders[holderId] = owners;
                }
                // A new object carries identity only, and callers compare tokens by reference.
                var token = new object();
                owners[rendererId] = token;
                return token;
            }
        }

        /// <summary>
        /// The existing owner token, or null, without registering one.
        /// </summary>
        public object? Peek(int holderId, int rendererId)
        {
            // Peek never allocates, so it does not count toward either cap.
            lock (_gate)
            {
                return _holders.TryGetValue(holderId, out Dictionary<int, object>? owners)
                    && owners.TryGetValue(rendererId, out object? owner)
                    ? owner
                    : null;
            }
        }

        /// <summary>
        /// Drops the holder and returns every token it still owned, for
        /// callers that must unregister beyond this table's own maps.
        /// </summary>
        public IReadOnlyList<object> Forget(int holderId)
        {
            lock (_gate)
            {
                if (!_holders.TryGetValue(holderId, out Dictionary<int, object>? owners))
                {
                    return Array.Empty<object>();
                }
                _holders.Remove(holderId);
                // The tokens are copied into a new list, so callers can still use them after the
                // holder is gone.
                var tokens = new List<object>(owners.Count);
                foreach (object token in owners.Values)
                {
                    tokens.Add(token);
                }
                return tokens;
            }
        }

        /// <summary>
        /// Same intent at renderer granularity: removes only the entry
        /// owning the given token, so sibling renderers of a live holder
        /// keep their state.
        /// </summary>
        public bool ForgetToken(int holderId, object? token)
        {
            if (token is null)
            {
                return false;
            }
            lock (_gate)
            {
                if (!_holders.TryGetValue(holderId, out Dictionary<int, object>? owners))
                {
                    return false;
                }
                // Zero stands for not found: OwnerFor never issues a token for it, while negative ids
                // are ordinary.
                int rendererId = 0;
                foreach (KeyValuePair<int, object> pair in owners)
                {
                    // Reference comparison: only the exact token handed out by OwnerFor matches.
                    if (pair.Value == token)
                    {
                        rendererId = pair.Key;
                        break;
                    }
                }
                if (rendererId == 0)
                {
                    return false;
                }
                owners.Remove(rendererId);
                // An emptied holder is removed, so it no longer takes one of the MaxHolders slots.
                if (owners.Count == 0)
                {
                    _holders.Remove(holderId);
                }
                return true;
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

        public int OwnerCount
        {
            get
            {
                lock (_gate)
                {
                    int total = 0;
                    foreach (Dictionary<int, object> owners in _holders.Values)
                    {
                        total += owners.Count;
                    }
                    return total;
                }
            }
        }

        /// <summary>
        /// The tokens a holder currently owns, or an empty list.
        /// </summary>
        public IReadOnlyList<object> TokensOf(int holderId)
        {
            lock (_gate)
            {
                if (!_holders.TryGetValue(holderId, out Dictionary<int, object>? owners))
                {
                    return Array.Empty<object>();
                }
                var tokens = new List<object>(owners.Count);
                foreach (object token in owners.Values)
                {
                    tokens.Add(token);
                }
                return tokens;
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _holders.Clear();
            }
        }
    }
}
