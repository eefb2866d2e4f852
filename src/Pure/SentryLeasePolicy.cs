namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Decides whether existing graphs must be released before a newly
    /// selected group can register.
    ///
    /// The skin loader's register surface adds mappings and never
    /// removes them, so an assignment born under an earlier selection
    /// can survive while current bindings are added beside it.
    ///
    /// Pure static class so the consequential branch is unit-tested
    /// without the runtime.
    /// </summary>
    public static class SentryLeasePolicy
    {
        /// <summary>
        /// True when at least one proven modification exists and the
        /// apply outcome is one that holds a lease.
        /// </summary>
        public static bool ShouldLease(SentryApplyOutcome outcome, int proven)
        {
            // A zero or negative proven count never leases, whatever the outcome.
            if (proven <= 0)
            {
                return false;
            }

            return outcome is SentryApplyOutcome.Proven or SentryApplyOutcome.ProvenAlreadyTarget;
        }

        /// <summary>
        /// True when a sentry's current selection must CLEAR the live
        /// lease on its renderer context before the next apply runs.
        ///
        /// The trigger is a still-leased group that the selection does
        /// not hold: either the selection holds no lease at all, or it
        /// names a different group than the one still leased.
        ///
        /// Calling this just to test it is free of side effects,
        /// including the "nothing to do" answer.
        /// </summary>
        public static bool MustReleaseBeforeRegister(bool shouldLease, string? leasedGroup, string? selectedGroup)
        {
            if (string.IsNullOrEmpty(leasedGroup))
            {
                // Nothing underneath yet: there is nothing to release.
                return false;
            }

            if (!shouldLease)
            {
                // The selection holds no lease while an old one is still
                // mapped: release it first.
                return true;
            }

            // The comparison is ordinal and case-sensitive, so a selection that differs from the
            // leased group only in letter case still forces a release, although SentryGroupMap
            // matches GUIDs case-insensitively. A null selection while a lease is held also
            // returns true.
            return !string.Equals(leasedGroup, selectedGroup, System.StringComparison.Ordinal);
        }
    }
}
