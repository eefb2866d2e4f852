using System;

namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Read-only probe snapshot of one holder, gathered by the Harmony postfix and handed to
/// the pure decision. Keeping the Unity reads in the caller means this struct - and
/// everything below - compiles against no Unity assembly and is testable in plain .NET.
/// </summary>
public readonly struct SentryProbe
{
    public SentryProbe(int rendererCount, int meshTargetCount, int resolvedMeshTargetCount, int satisfiedTargetCount, bool ledgerSaysApplied)
    {
        RendererCount = rendererCount;
        MeshTargetCount = meshTargetCount;
        ResolvedMeshTargetCount = resolvedMeshTargetCount;
        SatisfiedTargetCount = satisfiedTargetCount;
        LedgerSaysApplied = ledgerSaysApplied;
    }

    /// <summary>Renderers under the holder.</summary>
    public int RendererCount { get; }
    /// <summary>Rows in this entry's MeshTargets once the bundle is loaded. 0 = not loaded.</summary>
    public int MeshTargetCount { get; }
    /// <summary>Rows that resolved a Mesh on a Skins-eligible renderer.</summary>
    public int ResolvedMeshTargetCount { get; }
    /// <summary>Renderers whose material and Mesh both equal the target right now.</summary>
    public int SatisfiedTargetCount { get; }
    /// <summary>
    /// This flag alone never skips an apply; Decide also requires the mesh reads to prove the
    /// target.
    /// </summary>
    public bool LedgerSaysApplied { get; }
}

public sealed class SentryDecisionResult
{
    public SentryDecisionResult(SentryDecision decision, SentryBinding? binding, bool playfabItemInstanceIdNull, string detail)
    {
        Decision = decision;
        Binding = binding;
        PlayfabItemInstanceIdNull = playfabItemInstanceIdNull;
        // A null detail becomes empty, so ToString never prints "null".
        Detail = detail ?? string.Empty;
    }

    public SentryDecision Decision { get; }
    public SentryBinding? Binding { get; }
    /// <summary>Whether PlayfabItemInstanceId was null - the trigger condition. Recorded,
    ///  not used as a gate.</summary>
    public bool PlayfabItemInstanceIdNull { get; }
    public string Detail { get; }
    public bool ShouldApply => Decision == SentryDecision.Apply;

    public override string ToString() => Decision + " (" + Detail + ")";
}

public static class SentryApplyPolicy
{
    /// <summary>
    /// The wrapper-side "does this group apply?" decision, answered from the sentry
    /// matrix and the read-only probe rather than from a Skins group Resource object.
    ///
    /// resolvedMeshTargetCount is the denominator that matters: a row that resolves to
    /// a null Mesh (bundle not yet loaded) is not part of it.
    /// </summary>
    public static SentryDecisionResult Decide(string? holderName, string? selectedGroupGuid,
        bool groupRegistered, SentryProbe probe, bool playfabItemInstanceIdNull)
    {
        // The gates run in order and the first failing one decides. A non-sentry holder is
        // rejected before its selection is looked at.
        if (!SentryMatrix.TryResolve(holderName, out var binding) || binding is null)
        {
            return new SentryDecisionResult(SentryDecision.SkipNotSentry, null, playfabItemInstanceIdNull,
                "not one of the four sentry models");
        }

        // A blank or whitespace selection counts as missing.
        if (string.IsNullOrWhiteSpace(selectedGroupGuid))
        {
            return new SentryDecisionResult(SentryDecision.SkipSelectionMissing, binding, playfabItemInstanceIdNull,
                "no skin selection for gear " + binding.GearPersistentId);
        }

        var expected = SentrySeams.ExpectedGroupGuid(binding);
        // The comparison is case-insensitive, matching the ledger.
        if (!string.Equals(selectedGroupGuid, expected, StringComparison.OrdinalIgnoreCase))
        {
            return new SentryDecisionResult(SentryDecision.SkipSelectionMismatch, binding, playfabItemInstanceIdNull,
                "selected '" + selectedGroupGuid + "' <> sentry group '" + expected + "'");
        }

        // Registration is checked after the selection match, so a mismatched selection reports a
        // mismatch even if its group is unregistered.
        if (!groupRegistered)
        {
            return new SentryDecisionResult(SentryDecision.SkipGroupUnavailable, binding, playfabItemInstanceIdNull,
                "group '" + selectedGroupGuid + "' is not registered with Skins");
        }

        if (probe.RendererCount <= 0)
        {
            return new SentryDecisionResult(SentryDecision.SkipNoRenderers, binding, playfabItemInstanceIdNull,
                "no MeshRenderer under holder");
        }

        // Zero rows means the bundle is not loaded or has no row for these renderer names.
        if (probe.MeshTargetCount <= 0)
        {
            return new SentryDecisionResult(SentryDecision.SkipNoMeshTarget, binding, playfabItemInstanceIdNull,
                "group '" + binding.GroupGuid + "' has no mesh target for these renderer names");
        }

        // Rows exist but none resolved to a Mesh, which is reported separately from having no rows
        // at all.
        if (probe.ResolvedMeshTargetCount <= 0)
        {
            return new SentryDecisionResult(SentryDecision.SkipMeshTargetUnresolved, binding, playfabItemInstanceIdNull,
                "mesh targets exist but none resolved to a Mesh (bundle not loaded)");
        }

        // Ledger is a skip gate, never a substitute for the mesh/material read. If the
        // mesh reads no longer satisfy the target, the group is re-applied regardless
        // of the ledger.
        if (probe.LedgerSaysApplied && probe.SatisfiedTargetCount >= probe.ResolvedMeshTargetCount && probe.SatisfiedTargetCount > 0)
        {
            return new SentryDecisionResult(SentryDecision.SkipAlreadyApplied, binding, playfabItemInstanceIdNull,
                "ledger + mesh state prove group " + binding.GroupGuid + " is already applied");
        }

        // Apply is the fall-through. The PSII flag is only carried along, never tested.
        return new SentryDecisionResult(SentryDecision.Apply, binding, playfabItemInstanceIdNull,
            "null-PSII fallback");
    }

    /// <summary>
    /// Whether a finished pass may be recorded in the idempotency ledger. ONLY the
    /// two proven outcomes qualify; Unproven never does.
    /// </summary>
    public static bool ShouldPersistLedger(SentryApplyOutcome outcome) =>
        outcome is SentryApplyOutcome.Proven or SentryApplyOutcome.ProvenAlreadyTarget;

    /// <summary>
    /// Verdict for a pass that applied its group. Nothing proven after the apply is
    /// Unproven; every resolved target proven with nothing changed is
    /// ProvenAlreadyTarget; anything else proven is Proven.
    /// </summary>
    public static SentryApplyOutcome ClassifyOutcome(int resolvedMeshTargetCount, int provenAfterApply, int changedAfterApply)
    {
        // With 2 resolved targets, 0 proven is Unproven whatever changed.
        if (provenAfterApply <= 0)
        {
            return SentryApplyOutcome.Unproven;
        }
        // 2 proven with 0 changed is ProvenAlreadyTarget. 1 proven with 0 changed, or anything
        // with a change, is Proven.
        if (changedAfterApply <= 0 && provenAfterApply >= resolvedMeshTargetCount)
        {
            return SentryApplyOutcome.ProvenAlreadyTarget;
        }
        return SentryApplyOutcome.Proven;
    }

    /// <summary>
    /// Diagnostic class of a SKIP decision. A stable state recurs identically every
    /// retry; every other skip is a diagnostic that consumes the skip budget.
    /// </summary>
    public static SkipReceiptClass ClassifySkip(SentryDecision decision) => decision switch
    {
        SentryDecision.Apply or
        SentryDecision.SkipNotSentry or
        SentryDecision.SkipAlreadyApplied => SkipReceiptClass.None,
        SentryDecision.SkipSelectionMissing or
        SentryDecision.SkipSelectionMismatch => SkipReceiptClass.StableState,
        _ => SkipReceiptClass.Diagnostic,
    };

    public static bool ConsumesDiagnosticSkipBudget(SentryDecision decision) =>
        ClassifySkip(decision) == SkipReceiptClass.Diagnostic;
}
