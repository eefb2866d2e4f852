using System;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Rotation of a fixed-order queue between frames, so a per-frame
    /// budget cannot starve the queue TAIL forever.
    ///
    /// The queue is stable by design, so without rotation the per-frame
    /// budget spends itself on the same head entries each frame and the
    /// tail is never reached. The consumer advances a start offset by a
    /// step and visits the queue starting there, so every entry is
    /// reached over time WITHOUT reordering the queue itself.
    /// </summary>
    public static class SentryTickRotation
    {
        /// <summary>
        /// The offset after advancing by one.
        /// </summary>
        public static int NextStart(int previousStart, int count) => Advance(previousStart, count, 1);

        /// <summary>
        /// The offset after advancing by <paramref name="step" />.
        ///
        /// Rotation is only sound while <c>gcd(step, count) == 1</c>.
        /// Otherwise the order is a set of independent cycles and a
        /// full pass visits one cycle only. The consumer picks a coprime
        /// step; this method only folds the offset into range and
        /// enforces the minimum that keeps any step moving.
        /// </summary>
        public static int Advance(int previousStart, int count, int step)
        {
            // An empty or single-item queue only has offset 0.
            if (count <= 1)
            {
                return 0;
            }

            // A zero or negative step would never move the offset, so it is raised to 1.
            if (step < 1)
            {
                step = 1;
            }

            // A negative previousStart, or an int overflow in the sum, gives a negative remainder,
            // which falls back to 0. Example: start 3, count 5, step 2 gives 0. With count 6 and
            // step 2, only 0, 2 and 4 are ever reached.
            int next = (previousStart + step) % count;
            return next >= 0 ? next : 0;
        }

        /// <summary>
        /// The visit order for a queue of <paramref name="count" /> items
        /// beginning at <paramref name="start" /> and wrapping once. Every
        /// index appears exactly once.
        /// </summary>
        public static int[] Order(int start, int count)
        {
            if (count <= 0)
            {
                return Array.Empty<int>();
            }

            var order = new int[count];
            // Example: start 7 with count 5 gives [2, 3, 4, 0, 1]. A negative start begins at 0.
            int normalized = start % count;
            if (normalized < 0)
            {
                normalized = 0;
            }

            for (int i = 0; i < count; i++)
            {
                order[i] = (normalized + i) % count;
            }

            return order;
        }
    }
}
