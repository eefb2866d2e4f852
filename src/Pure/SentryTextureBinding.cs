/*
 * Decides, for each texture slot of a target material, whether the cached texture has to be
 * written back, and counts the outcomes per material. SentryTextureBinding.Decide maps a slot's
 * state to a SentryBindAction, and SentryBindTally.Record counts it. Dead and unprovable slots
 * arrive through their own record methods with a reason string, and per-material tallies are
 * merged with Add. Reason lists are capped but counts are not, so a count can exceed the reasons
 * listed.
 */
using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Decides whether a target material's texture slot needs the cached texture written back. Shared by the
    /// runtime and the in-process tests.
    /// </summary>
    public static class SentryTextureBinding
    {
        /// <summary>
        /// This cap applies to each reason list separately, failures and unprovable, in every
        /// tally; counts keep rising past it.
        /// </summary>
        public const int MaxReportedFailures = 6;

        /// <summary>
        /// What to do about one slot once its decode is known. <paramref name="hasProperty"/> is false when the
        /// material's shader does not expose the slot; the write is then skipped rather than reported.
        /// </summary>
        public static SentryBindAction Decide(bool hasProperty, bool expectedCached, bool currentAlive, int currentId, int expectedId, bool materialChanged = false)
        {
            // The checks run in priority order. For example, with the slot present, the texture
            // cached, current alive with id 7 and expected id 9, the result is WriteFromCache.
            // Equal ids with materialChanged set also rewrite, and equal ids with an unchanged
            // material give Ok.
            if (!hasProperty)
            {
                return SentryBindAction.NoSlot;
            }
            // With no cached texture there is nothing to compare or write, so the slot is queued
            // even when the current binding looks right.
            if (!expectedCached)
            {
                return SentryBindAction.QueueDecode;
            }
            // A destroyed current texture is rewritten whatever its id.
            if (!currentAlive || currentId != expectedId)
            {
                return SentryBindAction.WriteFromCache;
            }
            // The ids match, but the material itself changed, so the binding is written again
            // rather than trusted.
            if (materialChanged)
            {
                return SentryBindAction.WriteFromCache;
            }
            return SentryBindAction.Ok;
        }

        public static bool IsWrite(SentryBindAction action)
        {
            return action == SentryBindAction.WriteFromCache;
        }
    }

    /// <summary>
    /// Per-material outcome counts. <see cref="Complete"/> holds once no slot is still queued for decoding and
    /// none is dead.
    /// </summary>
    public sealed class SentryBindTally
    {
        private readonly List<string> _failures = new List<string>(4);
        private readonly List<string> _unprovable = new List<string>(2);

        public int Ok { get; private set; }
        public int Rewritten { get; private set; }
        public int Queued { get; private set; }
        public int Dead { get; private set; }
        /// <summary>
        /// Slots whose binding could not be read and compared this pass. Inconclusive, never a failure.
        /// </summary>
        public int Unprovable { get; private set; }
        public int NoSlot { get; private set; }
        /// <summary>
        /// Slots sums all six counters, so it includes slots with no property and slots that could
        /// not be read.
        /// </summary>
        public int Slots => Ok + Rewritten + Queued + Dead + NoSlot + Unprovable;
        public IReadOnlyList<string> Failures => _failures;
        public int FailureCount => _failures.Count;
        public int UnprovableCount => _unprovable.Count;
        /// <summary>
        /// Rewritten, NoSlot and Unprovable slots never block completion. A single queued or dead
        /// slot does.
        /// </summary>
        public bool Complete => Queued == 0 && Dead == 0;

        /// <summary>
        /// Only the four outcomes Decide returns are counted here, and any other value is ignored.
        /// Dead and Unprovable rise only through RecordFailure and RecordUnprovable.
        /// </summary>
        public void Record(SentryBindAction action)
        {
            switch (action)
            {
                case SentryBindAction.Ok:
                    Ok++;
                    break;
                case SentryBindAction.WriteFromCache:
                    Rewritten++;
                    break;
                case SentryBindAction.QueueDecode:
                    Queued++;
                    break;
                case SentryBindAction.NoSlot:
                    NoSlot++;
                    break;
            }
        }

        public void RecordFailure(string slot, string reason)
        {
            // Dead is counted even after the reason list is full, so it can be larger than
            // FailureCount.
            Dead++;
            AddFailure(slot, reason);
        }

        public void RecordUnprovable(string slot, string reason)
        {
            // A null slot or reason is stored as "?", as in AddFailure.
            Unprovable++;
            if (_unprovable.Count < SentryTextureBinding.MaxReportedFailures)
            {
                _unprovable.Add("slot=" + (slot ?? "?") + " reason=" + (reason ?? "?"));
            }
        }

        /// <summary>Records a failure reason without counting it.</summary>
        public void AddFailure(string slot, string reason)
        {
            // Dead is not changed here. RecordFailure calls this after counting, and a caller can
            // call it directly to note a reason without declaring a slot dead.
            if (_failures.Count < SentryTextureBinding.MaxReportedFailures)
            {
                _failures.Add("slot=" + (slot ?? "?") + " reason=" + (reason ?? "?"));
            }
        }

        public void Add(SentryBindTally other)
        {
            if (other is null)
            {
                return;
            }
            Ok += other.Ok;
            Rewritten += other.Rewritten;
            Queued += other.Queued;
            Dead += other.Dead;
            NoSlot += other.NoSlot;
            Unprovable += other.Unprovable;
            // Counts are added in full, but reasons are copied only until this tally's list
            // reaches the cap. Tallies merged first therefore keep their reasons, and later ones
            // may lose theirs.
            for (int i = 0; i < other._failures.Count && _failures.Count < SentryTextureBinding.MaxReportedFailures; i++)
            {
                _failures.Add(other._failures[i]);
            }
            for (int i = 0; i < other._unprovable.Count && _unprovable.Count < SentryTextureBinding.MaxReportedFailures; i++)
            {
                _unprovable.Add(other._unprovable[i]);
            }
        }

        public string Describe()
        {
            return "ok=" + Ok + " rewrite=" + Rewritten + " queued=" + Queued + " dead=" + Dead + " noslot=" + NoSlot + " unprov=" + Unprovable;
        }

        public string DescribeFailures()
        {
            // Reasons are joined with ';'. The method returns an empty string, not null, when
            // there are none.
            if (_failures.Count == 0)
            {
                return string.Empty;
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _failures.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                sb.Append(_failures[i]);
            }
            return sb.ToString();
        }

        public string DescribeUnprovable()
        {
            if (_unprovable.Count == 0)
            {
                return string.Empty;
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _unprovable.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                sb.Append(_unprovable[i]);
            }
            return sb.ToString();
        }
    }
}
