/*
 * Turns what was seen for one spawned sentry holder into a single log line. SentrySpawnObservation
 * carries the holder's counts and selection state, and Format joins it with the caller's decision
 * result, a bridge label and a receipt index. No counter is kept here: the caller passes the index
 * and is expected to stop at MaxReceipts, then write the Exhausted line once.
 */
using System.Text;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Per-spawn evidence for a sentry holder the game spawned and whether a group was selected for it.
    /// </summary>
    public readonly struct SentrySpawnObservation
    {
        /// <summary>
        /// Null strings become empty, so Format can append them and read SelectionSource.Length
        /// with no null checks. SelectedGroupGuid is stored as given, which is why Format tests it
        /// with IsNullOrEmpty instead.
        /// </summary>
        public SentrySpawnObservation(
            string holderName,
            int instanceId,
            uint gearPersistentId,
            string groupGuid,
            int rendererCount,
            int meshTargetCount,
            int resolvedMeshTargetCount,
            int satisfiedTargetCount,
            bool playfabItemInstanceIdNull,
            string selectedGroupGuid,
            string selectionSource,
            bool groupRegistered,
            bool ledgerSaysApplied)
        {
            HolderName = holderName ?? string.Empty;
            InstanceId = instanceId;
            GearPersistentId = gearPersistentId;
            GroupGuid = groupGuid ?? string.Empty;
            RendererCount = rendererCount;
            MeshTargetCount = meshTargetCount;
            ResolvedMeshTargetCount = resolvedMeshTargetCount;
            SatisfiedTargetCount = satisfiedTargetCount;
            PlayfabItemInstanceIdNull = playfabItemInstanceIdNull;
            SelectedGroupGuid = selectedGroupGuid;
            SelectionSource = selectionSource ?? string.Empty;
            GroupRegistered = groupRegistered;
            LedgerSaysApplied = ledgerSaysApplied;
        }

        public string HolderName { get; }
        public int InstanceId { get; }
        public uint GearPersistentId { get; }
        public string GroupGuid { get; }
        public int RendererCount { get; }
        public int MeshTargetCount { get; }
        public int ResolvedMeshTargetCount { get; }
        public int SatisfiedTargetCount { get; }
        public bool PlayfabItemInstanceIdNull { get; }
        public string SelectedGroupGuid { get; }
        public string SelectionSource { get; }
        public bool GroupRegistered { get; }
        public bool LedgerSaysApplied { get; }
    }

    public static class SentrySpawnReceipt
    {
        /// <summary>The log prefix of every receipt line.</summary>
        public const string Prefix = "[SentrySkinCompat] SPAWN#";

        /// <summary>
        /// Hard cap on the number of receipts ever written, bounding the log if something starts spawning continuously.
        /// </summary>
        public const int MaxReceipts = 64;

        /// <summary>Whether the decision is anything other than an apply.</summary>
        public static bool IsNonApply(SentryDecision decision)
        {
            // Any skip decision counts as a non-apply, not only failures.
            return decision != SentryDecision.Apply;
        }

        public static string Format(int index, in SentrySpawnObservation observation, SentryDecisionResult? decision, string? bridge)
        {
            // 384 is only the starting capacity; the builder grows for long holder names or
            // details.
            var sb = new StringBuilder(384);
            // The index follows the prefix with no space, so index 3 gives "SPAWN#3 gear=...". The
            // playfab field prints only "null" or "id", never the id itself. A null decision is
            // printed as SkipNotSentry with an empty detail.
            sb.Append(Prefix)
                .Append(index)
                .Append(" gear=").Append(observation.GearPersistentId)
                .Append(" group=").Append(observation.GroupGuid)
                .Append(" holder='").Append(observation.HolderName).Append('\'')
                .Append(" instance=").Append(observation.InstanceId)
                .Append(" renderers=").Append(observation.RendererCount)
                .Append(" meshTargets=").Append(observation.MeshTargetCount)
                .Append(" resolvedTargets=").Append(observation.ResolvedMeshTargetCount)
                .Append(" satisfiedBefore=").Append(observation.SatisfiedTargetCount)
                .Append(" playfab=").Append(observation.PlayfabItemInstanceIdNull ? "null" : "id")
                .Append(" selected=").Append(string.IsNullOrEmpty(observation.SelectedGroupGuid) ? "<none>" : observation.SelectedGroupGuid)
                .Append(" selection=").Append(observation.SelectionSource.Length == 0 ? "<none>" : observation.SelectionSource)
                .Append(" registered=").Append(observation.GroupRegistered)
                .Append(" ledgerApplied=").Append(observation.LedgerSaysApplied)
                .Append(" decision=").Append(decision is null ? SentryDecision.SkipNotSentry : decision.Decision)
                .Append(" bridge=").Append(string.IsNullOrEmpty(bridge) ? "n/a" : bridge)
                .Append(" detail='").Append(decision?.Detail ?? string.Empty).Append('\'');
            return sb.ToString();
        }

        /// <summary>The single line written in place of further receipts once the cap is reached.</summary>
        public static string Exhausted(int maxReceipts)
        {
            // A negative cap is clamped to 0, so Exhausted(-5) reports "after 0 receipt(s)".
            int cap = maxReceipts < 0 ? 0 : maxReceipts;
            // The prefix runs straight into the text, giving "SPAWN#budget exhausted ..." rather
            // than a number after the '#'.
            return Prefix + "budget exhausted after " + cap + " receipt(s): further sentry spawns are decided exactly as before but are no longer logged. " +
                "Absence of a SPAWN line after this one is NOT evidence that a holder was never spawned.";
        }
    }
}
