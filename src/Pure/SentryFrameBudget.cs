namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// A per-frame counter that caps how many heavy operations execute
    /// per Unity tick.
    ///
    /// The cap stays decoupled from the caller's queue size: the number
    /// of items taken per frame never exceeds the configured maximum,
    /// however long the queue is.
    ///
    /// Pure counter. The consumer owns when frames roll over and whether
    /// prepared-but-unrenderable work may be skipped past the budget.
    /// </summary>
    public sealed class SentryFrameBudget
    {
        private readonly int _max;
        private int _taken;

        public SentryFrameBudget(int maxPerFrame)
        {
            // A negative cap is clamped to zero, so TryTake refuses every call and Remaining stays
            // zero.
            _max = maxPerFrame < 0 ? 0 : maxPerFrame;
        }

        public int Max => _max;

        public int Taken => _taken;

        public int Remaining => _max - _taken;

        public void Reset()
        {
            _taken = 0;
        }

        /// <summary>
        /// Claims the next item index for this frame, or returns false
        /// once the per-frame cap is reached.
        /// </summary>
        public bool TryTake(out int index)
        {
            // Index counts claims within the current frame, from 0 to Max-1, and is not a queue
            // position. Only Reset starts it over.
            if (_taken >= _max)
            {
                index = -1;
                return false;
            }

            index = _taken;
            _taken++;
            return true;
        }
    }
}
