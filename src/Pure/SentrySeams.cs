using System;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Injection points for the in-process tests. They default to the real implementations.
    /// </summary>
    public static class SentrySeams
    {
        /// <summary>When set, replaces the lookup of the selected group.</summary>
        public static SelectionLookup? SelectionOverride { get; set; }

        /// <summary>When set, replaces the group GUID taken from a binding.</summary>
        public static Func<SentryBinding, string?>? ExpectedGuidOverride { get; set; }

        /// <summary>
        /// The expected group GUID for a binding. Empty when the seam is set and returns a blank or null value.
        /// </summary>
        public static string ExpectedGroupGuid(SentryBinding binding)
        {
            if (binding is null)
            {
                throw new ArgumentNullException(nameof(binding));
            }
            Func<SentryBinding, string?>? seam = ExpectedGuidOverride;
            if (seam is null)
            {
                // The default path returns the binding's GUID as it is, without trimming.
                return binding.GroupGuid;
            }
            string? result = seam(binding);
            // A blank seam result becomes empty and anything else is trimmed, so a whitespace
            // result behaves like no group.
            return string.IsNullOrWhiteSpace(result) ? string.Empty : result!.Trim();
        }

        public static void Reset()
        {
            // Restores the real implementations between tests.
            SelectionOverride = null;
            ExpectedGuidOverride = null;
        }
    }
}
