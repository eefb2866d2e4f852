using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Bounded set of (holder instance, skip state) pairs that have already been logged.
    /// </summary>
    public sealed class StableStateSkipLedger
    {
        public const int Capacity = 64;

        private readonly HashSet<long> _seen = new HashSet<long>();
        private readonly Queue<long> _order = new Queue<long>();

        public int Count => _seen.Count;

        public static long Key(int instanceId, SentryDecision decision)
        {
            return Key(instanceId, (int)decision);
        }

        /// <summary>
        /// Keys the same skip <b>state</b> per instance: the instance id in the upper bits, the low byte of the
        /// state in the lowest eight.
        /// </summary>
        public static long Key(int instanceId, int kind)
        {
            // Example: instance 3 and state 2 give 3 << 8 | 2 = 770. Only the low byte of the
            // state is kept, so states 2 and 258 share a key.
            return ((long)instanceId << 8) | (byte)(kind & 0xFF);
        }

        public bool ShouldLog(int instanceId, SentryDecision decision)
        {
            return ShouldLog(Key(instanceId, decision));
        }

        public bool ShouldLog(int instanceId, int kind)
        {
            return ShouldLog(Key(instanceId, kind));
        }

        /// <summary>
        /// A state is logged once; the oldest entries are dropped once the ledger exceeds its capacity.
        /// </summary>
        private bool ShouldLog(long key)
        {
            // A key that is already present is not logged again and keeps its place in the
            // eviction order.
            if (!_seen.Add(key))
            {
                return false;
            }

            _order.Enqueue(key);
            // First in, first out. The 65th new key evicts the oldest, which can then be logged
            // again.
            while (_seen.Count > Capacity && _order.Count > 0)
            {
                _seen.Remove(_order.Dequeue());
            }

            return true;
        }

        /// <summary>
        /// Read-only: whether this state has already been recorded for the instance.
        /// </summary>
        public bool HasLogged(int instanceId, SentryDecision decision)
        {
            // Only checks; it does not record the key.
            return _seen.Contains(Key(instanceId, decision));
        }

        public bool HasLogged(int instanceId, int kind)
        {
            return _seen.Contains(Key(instanceId, kind));
        }

        public void Clear()
        {
            _seen.Clear();
            _order.Clear();
        }
    }
}
