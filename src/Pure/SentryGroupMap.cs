using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Generic profile-local group map for GTFO sentries.
    ///
    /// The compat never scans skin folders; the operator binds each
    /// simple sentry gear to the group GUID the skin loader actually
    /// loaded.
    ///
    /// Resolution order (first match wins):
    ///   1. A usable per-sentry override for the resolved display name.
    ///   2. Nothing else. The compat never guesses ownership.
    ///
    /// A configured sentry with no usable binding resolves to an
    /// unconfigured sentinel the skin loader cannot find, which leaves
    /// its renderers untouched.
    /// </summary>
    public static class SentryGroupMap
    {
        /// <summary>
        /// The longest usable GUID. Staying inside a short, conservative
        /// identifier shape means a configured GUID can never walk the
        /// profile textures folder or be absolute.
        /// </summary>
        public const int MaxGuidLength = 96;

        /// <summary>
        /// The shortest usable GUID. Rejecting shorter values keeps a
        /// one-character typo from becoming a plausible-looking binding.
        /// </summary>
        public const int MinGuidLength = 8;

        /// <summary>
        /// Returns true, with a trimmed GUID, only for a known sentry whose override passes every
        /// check below. Every false return leaves groupGuid empty and sets a reason token for the
        /// log. The checks run in order, so the reason names the first one that failed.
        /// </summary>
        public static bool TryResolveExpectedGuid(
            string rawHolderName,
            IReadOnlyDictionary<string, string> overrides,
            out SentryBinding binding,
            out string groupGuid,
            out string reason)
        {
            groupGuid = string.Empty;

            if (!SentryMatrix.TryResolve(rawHolderName, out binding) || binding is null)
            {
                reason = "not-a-sentry";
                return false;
            }

            if (overrides is null || overrides.Count == 0)
            {
                reason = "no-overrides-configured";
                return false;
            }

            // Keys are matched trimmed and case-insensitively. If several keys match, the first
            // one the dictionary enumerates wins.
            if (!TryGetOverride(overrides, binding.DisplayName, out string rawOverride))
            {
                // Example slug: "RAD Labs Meduza" becomes "rad-labs-meduza".
                reason = "no-override-for-" + Slug(binding.DisplayName);
                return false;
            }

            string candidate = (rawOverride ?? string.Empty).Trim();
            if (!IsUsableGuid(candidate, out string guidReason))
            {
                reason = "invalid-guid:" + guidReason;
                return false;
            }

            // Compared case-insensitively, so a variant of the shared GUID that differs only in
            // letter case is rejected too.
            if (string.Equals(candidate, binding.GroupGuid, StringComparison.OrdinalIgnoreCase))
            {
                // An override equal to the shared GUID is not a
                // profile-local binding.
                reason = "override-equals-shared-guid:" + binding.GroupGuid;
                return false;
            }

            // A GUID claimed by two sentries binds neither of them. Keys that match this sentry's
            // own name are skipped, so a second key differing only in case never counts as a
            // duplicate.
            if (TryFindDuplicate(overrides, binding.DisplayName, candidate, out string duplicateOf))
            {
                reason = "duplicate-guid-shared-with-" + Slug(duplicateOf);
                return false;
            }

            groupGuid = candidate;
            reason = "profile-local-override";
            return true;
        }

        /// <summary>
        /// A GUID is usable only when it is short, non-empty, and uses a
        /// conservative identifier alphabet. No slashes, no backslashes,
        /// no dot-runs, no whitespace, no control characters -- a
        /// configured value must not be able to escape the profile
        /// textures folder or turn into an absolute path.
        /// </summary>
        public static bool IsUsableGuid(string value, out string reason)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                reason = "blank";
                return false;
            }

            string candidate = value.Trim();
            // Length is measured after trimming, so surrounding whitespace neither counts toward
            // it nor fails the alphabet check below.
            if (candidate.Length < MinGuidLength || candidate.Length > MaxGuidLength)
            {
                reason = "length(" + candidate.Length + ")";
                return false;
            }

            for (int i = 0; i < candidate.Length; i++)
            {
                char ch = candidate[i];
                bool legal = ch is >= 'a' and <= 'z'
                    || ch is >= 'A' and <= 'Z'
                    || ch is >= '0' and <= '9'
                    || ch is '.' or '_' or '-';
                if (!legal)
                {
                    reason = "illegal-char(" + ch + ")";
                    return false;
                }
            }

            // "." and ".." are already shorter than MinGuidLength, so the Contains check is the
            // one that rejects. Single dots, as in "jalvator.sentry-rsg", stay legal.
            if (candidate == "." || candidate == ".." || candidate.Contains(".."))
            {
                // Dots are legal GUID characters, but a dot-run is
                // rejected as a path component.
                reason = "path-traversal";
                return false;
            }

            reason = "ok";
            return true;
        }

        /// <summary>
        /// What an unconfigured sentry binds to instead of a packaged
        /// skin. Deliberately not a plausible GUID, so the skin loader
        /// resolves nothing and the sentry keeps its stock appearance.
        /// </summary>
        public static string UnconfiguredSentinel(SentryBinding binding) =>
            "<unconfigured-sentry-gear-" + binding.GearPersistentId + ">";

        private static bool TryGetOverride(
            IReadOnlyDictionary<string, string> overrides,
            string displayName,
            out string value)
        {
            foreach (KeyValuePair<string, string> pair in overrides)
            {
                if (string.Equals(pair.Key?.Trim(), displayName, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        private static bool TryFindDuplicate(
            IReadOnlyDictionary<string, string> overrides,
            string selfName,
            string guid,
            out string duplicateOf)
        {
            foreach (KeyValuePair<string, string> pair in overrides)
            {
                // A null key can never name a sentry.
                if (pair.Key is null)
                {
                    continue;
                }

                string otherName = pair.Key.Trim();
                if (string.Equals(otherName, selfName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Values are trimmed the same way as the candidate, so padding cannot hide a
                // duplicate.
                string otherGuid = (pair.Value ?? string.Empty).Trim();
                if (string.Equals(otherGuid, guid, StringComparison.OrdinalIgnoreCase))
                {
                    duplicateOf = otherName;
                    return true;
                }
            }

            duplicateOf = string.Empty;
            return false;
        }

        private static string Slug(string value) =>
            value.Replace(' ', '-').ToLowerInvariant();
    }
}
