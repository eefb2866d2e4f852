using System;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Decides how a slot whose decoded texture died is recovered. Recovery is evict-once: after a single eviction
    /// a slot whose cache entry is still dead is given up on.
    /// </summary>
    public static class SentryTextureRecovery
    {
        /// <summary>Evictions spent on a single slot before the slot is declared dead.</summary>
        public const int MaxEvictionsPerSlot = 1;

        /// <summary>
        /// Example with MaxEvictionsPerSlot 1: decoded dead, cache entry dead and 0 evictions give
        /// EvictAndDecode. The same slot after 1 eviction gives GiveUp.
        /// </summary>
        public static SentryRecoveryAction Decide(bool decodedAlive, bool cacheEntryPresent, bool cacheEntryAlive, int evictionsSpent)
        {
            if (decodedAlive)
            {
                return SentryRecoveryAction.UseDecoded;
            }
            // A cache entry that is still alive can be reused directly.
            if (cacheEntryAlive)
            {
                return SentryRecoveryAction.UseCacheEntry;
            }
            // The cache entry is known dead here, so only the eviction count decides.
            if (!WouldGiveUp(cacheEntryAlive, evictionsSpent))
            {
                return SentryRecoveryAction.EvictAndDecode;
            }
            return SentryRecoveryAction.GiveUp;
        }

        /// <summary>
        /// Whether <see cref="Decide"/> would land on <see cref="SentryRecoveryAction.GiveUp"/> given the cache entry's
        /// liveness and the evictions already spent.
        /// </summary>
        public static bool WouldGiveUp(bool cacheEntryAlive, int evictionsSpent)
        {
            // A live cache entry never gives up, whatever the count.
            return !cacheEntryAlive && evictionsSpent >= MaxEvictionsPerSlot;
        }

        public static string Describe(bool decodedAlive, bool cacheEntryPresent, bool cacheEntryAlive, int evictionsSpent)
        {
            if (decodedAlive)
            {
                return "decoded-alive";
            }
            if (cacheEntryAlive)
            {
                return "cache-entry-alive/decode-wrapper-dead";
            }
            // Reached only when both the decode and the cache entry are dead. The suffix marks
            // whether an eviction was already spent.
            if (!cacheEntryPresent)
            {
                return evictionsSpent > 0 ? "decode-dead/no-cache-entry/after-evict" : "decode-dead/no-cache-entry";
            }
            return evictionsSpent > 0 ? "cache-entry-dead/after-evict" : "cache-entry-dead";
        }

        public static bool IsFailure(SentryRecoveryAction action)
        {
            return action == SentryRecoveryAction.GiveUp;
        }

        public static bool IsEviction(SentryRecoveryAction action)
        {
            return action == SentryRecoveryAction.EvictAndDecode;
        }

        /// <summary>
        /// Whether the requested key and an independently recomputed key are both present and equal.
        /// </summary>
        public static bool KeysAgree(string requestedKey, string recomputedKey)
        {
            // Uses ordinal comparison. An empty key on either side never agrees, not even with
            // another empty key.
            return !string.IsNullOrEmpty(requestedKey)
                && !string.IsNullOrEmpty(recomputedKey)
                && string.Equals(requestedKey, recomputedKey, StringComparison.Ordinal);
        }

        /// <summary>Human-readable account of a key disagreement, or null when the keys agree or one is missing.</summary>
        public static string? DescribeKeyMismatch(string requestedKey, string recomputedKey)
        {
            // A missing key is not reported as a mismatch.
            if (string.IsNullOrEmpty(requestedKey) || string.IsNullOrEmpty(recomputedKey))
            {
                return null;
            }
            return KeysAgree(requestedKey, recomputedKey)
                ? null
                : "requested=" + requestedKey + " recomputed=" + recomputedKey;
        }

        /// <summary>
        /// Which key a decode uses: the raw key when nothing was requested or it agrees with the request, otherwise
        /// the rooted key when that path is usable, and a mismatch when it is not.
        /// </summary>
        public static SentryKeySource ChooseKeySource(string requestedKey, string rawKey, bool rootedUsable)
        {
            // With no request there is nothing to agree with, so the raw key is used.
            if (string.IsNullOrEmpty(requestedKey))
            {
                return SentryKeySource.Raw;
            }
            if (KeysAgree(requestedKey, rawKey))
            {
                return SentryKeySource.Raw;
            }
            // An empty raw key cannot agree with a request, so it falls through to the rooted
            // path.
            return rootedUsable ? SentryKeySource.Rooted : SentryKeySource.Mismatch;
        }

        /// <summary>
        /// Whether the rooted path exists and, when a key was requested, still yields that key.
        /// </summary>
        public static bool RootedPathUsable(bool pathExists, string requestedKey, string rootedKey)
        {
            // Without a request, the rooted path only has to exist.
            return pathExists && (string.IsNullOrEmpty(requestedKey) || KeysAgree(requestedKey, rootedKey));
        }

        public static string DescribeKeySource(SentryKeySource source)
        {
            switch (source)
            {
                case SentryKeySource.Rooted:
                    return "rooted";
                case SentryKeySource.Mismatch:
                    return "mismatch";
                // Any value other than Rooted or Mismatch reads as raw.
                default:
                    return "raw";
            }
        }

        /// <summary>
        /// Whether a slot whose cache entry exists must not be decoded at all. Returns true once no eviction will
        /// help again.
        /// </summary>
        public static bool ShouldRefuseDecode(bool cacheEntryPresent, bool cacheEntryAlive, int evictionsSpent)
        {
            // An absent entry is never refused. Example: present, dead and 1 eviction spent give
            // true; present and alive give false.
            return cacheEntryPresent && WouldGiveUp(cacheEntryAlive, evictionsSpent);
        }
    }

    /// <summary>
    /// Per-pass tally of which texture key source resolved each miss.
    /// </summary>
    public sealed class SentryKeySourceTally
    {
        private int _raw;
        private int _rooted;
        private int _mismatch;

        public int Raw => _raw;
        public int Rooted => _rooted;
        public int Mismatch => _mismatch;
        public int Total => _raw + _rooted + _mismatch;

        public void Record(SentryKeySource source)
        {
            switch (source)
            {
                case SentryKeySource.Rooted:
                    _rooted++;
                    return;
                case SentryKeySource.Mismatch:
                    _mismatch++;
                    return;
                // Unlisted sources are counted as raw, matching DescribeKeySource.
                default:
                    _raw++;
                    return;
            }
        }

        public string Describe()
        {
            if (Total == 0)
            {
                return "none";
            }
            // Names appear in the fixed order raw, rooted, mismatch. For example, 2 raw and 1
            // mismatch give "raw,mismatch".
            string result = _raw > 0 ? "raw" : string.Empty;
            if (_rooted > 0)
            {
                result += (result.Length == 0 ? string.Empty : ",") + "rooted";
            }
            if (_mismatch > 0)
            {
                result += (result.Length == 0 ? string.Empty : ",") + "mismatch";
            }
            return result;
        }
    }
}
