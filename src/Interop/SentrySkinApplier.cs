/*
 * Applies a player's selected skin group to the mesh renderers of a sentry gear holder when it
 * spawns, and reports each step as numbered, budgeted log receipts. TryApply resolves the holder's
 * name to a binding and reads the selection. It then compares each renderer's current mesh with
 * the group's target mesh and passes the counts to a pure policy that chooses apply or skip. On
 * apply, each renderer that passes a null-safety gate is written through Skins under a
 * per-renderer owner token, its texture slots are checked and repaired, and pending texture writes
 * go to a flush queue with a material fetched on the main thread. The outcome then decides whether
 * the apply ledger is marked and whether a frame lease runs, while the skip, teardown and
 * selection-change paths hand back leases and owner tokens; all this state is static and shared by
 * every holder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using JalvaTor.SentrySkinCompat.Pure;
using Gear;
using Renderer = UnityEngine.Renderer;

namespace JalvaTor.SentrySkinCompat.Interop
{
    // Unity/IL2CPP side of the sentry skin apply: MeshRenderer + Material group applies and the
    // deferred texture writes. Decision policy and validity math live in JalvaTor.SentrySkinCompat.Pure.
    internal static class SentrySkinApplier
    {
        /// <summary>
        /// Caps on how many receipts of each kind are logged. Each ReceiptBudget below is built
        /// with one of these values, and once its TryTake returns false the caller drops that log
        /// line.
        /// </summary>
        private const int MaxApplyReceipts = 64;
        private const int MaxSkipReceipts = 16;
        private const int MaxStableStateReceipts = 4;
        private const int MaxErrorReceipts = 4;
        private const int MaxGuardedReceipts = 4;
        private const int MaxBindFailureReceipts = 8;
        private const int MaxBindUnprovableReceipts = 4;
        /// <summary>
        /// Checked against the applied count after it is incremented, so with 6 only applied
        /// renderers 1 to 6 get a detail line in the APPLY receipt.
        /// </summary>
        private const int MaxRendererLinesPerReceipt = 6;
        /// <summary>
        /// Passed both to Ledger.Prune and to Ledger.IsApplied, so pruning and the already-applied
        /// check use the same age limit.
        /// </summary>
        private const double LedgerMaxAgeSeconds = SentryApplyLedger.DefaultMaxAgeSeconds;

        /// <summary>
        /// Records which expected group was applied to which holder instance. It is read before the
        /// decision so the policy can skip a holder, and written only when ShouldPersistLedger
        /// accepts the outcome.
        /// </summary>
        private static readonly SentryApplyLedger Ledger = new SentryApplyLedger();
        private static readonly ReceiptBudget ApplyReceipts = new ReceiptBudget(MaxApplyReceipts);
        private static readonly ReceiptBudget SkipReceipts = new ReceiptBudget(MaxSkipReceipts);
        private static readonly ReceiptBudget StableStateReceipts = new ReceiptBudget(MaxStableStateReceipts);
        /// <summary>
        /// Each StableStateSkipLedger is asked ShouldLog with a holder instance id and a cause
        /// value before a budget is spent, so a repeating cause on one holder does not use up the
        /// budget its category shares with other holders.
        /// </summary>
        private static readonly StableStateSkipLedger StableSkips = new StableStateSkipLedger();
        private static readonly ReceiptBudget ErrorReceipts = new ReceiptBudget(MaxErrorReceipts);
        private static readonly ReceiptBudget GuardedReceipts = new ReceiptBudget(MaxGuardedReceipts);
        private static readonly StableStateSkipLedger GuardedSkips = new StableStateSkipLedger();
        /// <summary>
        /// Sized by SentrySpawnReceipt.MaxReceipts rather than by a local constant. LogSpawnReceipt
        /// takes from it once per TryApply call on any holder that resolves to a binding.
        /// </summary>
        private static readonly ReceiptBudget SpawnReceipts = new ReceiptBudget(SentrySpawnReceipt.MaxReceipts);
        /// <summary>
        /// Remembers, per renderer instance id, the material id and group guid last recorded, so
        /// NeedsRebind can report a change of material or selection.
        /// </summary>
        private static readonly SentryMaterialBindingLedger MaterialBindings = new SentryMaterialBindingLedger();
        /// <summary>
        /// Not readonly because TryApply replaces it at the start of every apply. It then adds up
        /// the per-renderer bind tallies for the APPLY receipt.
        /// </summary>
        private static SentryBindTally _bindTotal = new SentryBindTally();
        private static readonly ReceiptBudget BindFailureReceipts = new ReceiptBudget(MaxBindFailureReceipts);
        private static readonly StableStateSkipLedger BindFailureSkips = new StableStateSkipLedger();
        private static readonly ReceiptBudget BindUnprovableReceipts = new ReceiptBudget(MaxBindUnprovableReceipts);
        private static readonly StableStateSkipLedger BindUnprovableSkips = new StableStateSkipLedger();
        /// <summary>
        /// Maps a holder instance id and a renderer instance id to an owner token passed to Skins,
        /// so the pins of each renderer can be released one at a time. TokensOf lists the tokens of
        /// a holder for release.
        /// </summary>
        private static readonly SentryOwnerTable Owners = new SentryOwnerTable();

        /// <summary>
        /// Set the first time the spawn budget runs out, so the exhaustion warning is logged once.
        /// </summary>
        private static bool _spawnBudgetReported;

        private static readonly IReadOnlyDictionary<string, int> EmptyTextureIds =
            new Dictionary<string, int>();
        private static bool _ownerFallbackLogged;

        // Renderer probe: the renderer's current mesh vs the group's target mesh, sampled BEFORE
        // our write.
        private sealed class RendererProbe
        {
            public UnityEngine.MeshRenderer Renderer;
            public bool HasTarget;
            /// <summary>
            /// Instance id of the mesh acquired from the group's MeshTarget, compared with
            /// CurrentMeshId to set Satisfied. It stays 0 when no target resolved.
            /// </summary>
            public int TargetMeshId;
            public int CurrentMeshId;
            public bool Satisfied;
        }

        /// <summary>
        /// Runs once per holder spawn. Its order is: resolve the binding, probe the renderers,
        /// decide, then either skip and release, or apply per renderer, classify the outcome,
        /// update the ledger and lease, and log. Every failure inside a renderer is caught and
        /// reported, so the caller only ever sees a return.
        /// </summary>
        public static void TryApply(GearPartHolder holder)
        {
            if (holder == null)
            {
                return;
            }

            // holder.name is the only gear key (Unity appends " (Clone)" for prefab instances).
            // Name, else skip.
            string holderName = holder.name ?? string.Empty;
            // A name the matrix does not know, such as a non-sentry holder, returns here before
            // any lease, owner or ledger is touched.
            if (!SentryMatrix.TryResolve(holderName, out SentryBinding binding) || binding == null)
            {
                return;
            }

            double now = NowSeconds();
            // Pruning before IsApplied keeps an entry older than LedgerMaxAgeSeconds from counting
            // as already applied.
            Ledger.Prune(now, LedgerMaxAgeSeconds);

            int instanceId = holder.GetInstanceID();
            bool nullPlayfab = IsPlayfabItemInstanceIdNull(holder);

            List<UnityEngine.MeshRenderer> renderers = CollectRenderers(holder);

            // A test override in SentrySeams, when set, replaces the reader; both return the group
            // guid and a label for where the selection came from.
            bool selectionFound = (SentrySeams.SelectionOverride ?? SkinsSelectionReader.Lookup)(
                binding.GearPersistentId,
                out string groupGuid,
                out string selectionSource);
            Skins.Manifest.SkinGroup probeGroup = null;
            // Short-circuit order matters: when the lookup fails or the guid is empty, TryGetGroup
            // is not called and probeGroup stays null.
            bool hasSelection = selectionFound &&
                                !string.IsNullOrEmpty(groupGuid) &&
                                Skins.SkinManager.TryGetGroup(groupGuid, out probeGroup) &&
                                probeGroup != null;
            int meshTargetCount = 0;
            int resolvedTargetCount = 0;
            int satisfiedBefore = 0;
            // Without a group there is nothing to compare against, so the probe list is empty and
            // all three counts stay 0. The holder is passed as the owner for mesh acquisition
            // during probing.
            List<RendererProbe> probes = probeGroup != null
                ? ProbeRenderers(renderers, probeGroup, holder,
                    out meshTargetCount, out resolvedTargetCount, out satisfiedBefore)
                : new List<RendererProbe>();

            string expectedGroupGuid = SentrySeams.ExpectedGroupGuid(binding);
            bool ledgerApplied = Ledger.IsApplied(instanceId, expectedGroupGuid, now, LedgerMaxAgeSeconds);

            SentryProbe probe = new SentryProbe(
                renderers.Count,
                meshTargetCount,
                resolvedTargetCount,
                satisfiedBefore,
                ledgerApplied);

            SentryDecisionResult decision = SentryApplyPolicy.Decide(
                holderName,
                groupGuid,
                hasSelection,
                probe,
                nullPlayfab);

            // The bridge is checked only when the policy already said apply. The spawn receipt
            // then shows "ready", the four gate flags, or "n/a" for a skip.
            bool bridgeOpen = decision.ShouldApply && HaveBridge();
            SentrySpawnObservation spawnObservation = new SentrySpawnObservation(
                holderName, instanceId,
                binding.GearPersistentId, expectedGroupGuid,
                renderers.Count, meshTargetCount, resolvedTargetCount, satisfiedBefore,
                nullPlayfab, groupGuid, selectionSource, hasSelection, ledgerApplied);
            LogSpawnReceipt(spawnObservation, decision, decision.ShouldApply ? (bridgeOpen ? "ready" : BridgeGates()) : "n/a");

            // Two kinds of exit share this path: a policy skip, and an apply refused because the
            // bridge is closed.
            if (!decision.ShouldApply || !bridgeOpen)
            {
                // An incumbent lease from this holder must not outlive the group we are declining to
                // keep showing.
                if (decision.Decision != SentryDecision.SkipAlreadyApplied)
                {
                    DropLease(instanceId);
                    ReleaseOwners(instanceId);
                }
                LogSkip(decision, holderName, instanceId, selectionSource);
                // Only the refused-apply case reaches the once-per-session bridge error.
                if (decision.ShouldApply)
                {
                    ReportBridgeClosedOnce(holderName, instanceId);
                }
                return;
            }

            int applied = 0;
            int sharedMeshChanged = 0;
            int satisfied = 0;
            int guardedSkips = 0;
            int matTargetsFound = 0;
            int matChanged = 0;
            int textureWritten = 0;
            int texturePending = 0;
            int ownerFallbacks = 0;
            int flushRejected = 0;
            // Reset per apply so the APPLY receipt describes only this holder's binds.
            _bindTotal = new SentryBindTally();
            StringBuilder lines = new StringBuilder();

            // Owners are released before this group is written when the holder's lease belongs to
            // a different group. For example, a lease on group A with a new selection of B
            // releases A's pins first.
            if (SelectionChanged(instanceId, probeGroup.Guid))
            {
                ReleaseOwners(instanceId);
            }

            // Called once per apply, before any renderer is written or any texture target is read.
            SentryGroupPins.Ensure(probeGroup);

            // Texture targets are looked up per renderer by cleaned material name, so this is
            // built once per apply instead of once per renderer.
            Dictionary<string, Dictionary<string, Skins.Manifest.Texture2DProperty>> textureTargets =
                CollectTextureTargets(probeGroup);
            // Probes are in the same order as CollectRenderers, and each carries the target mesh
            // id that proves the write afterwards.
            foreach (RendererProbe entry in probes)
            {
                UnityEngine.MeshRenderer renderer = entry.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                (int beforeId, string beforeName) = DescribeMesh(renderer);

                // The gate DECIDES, not observes — a renderer whose MeshFilter or shared Mesh is
                // missing would NPE inside ApplyGroupToRawTarget.
                SentryRendererGate gate = EvaluateGate(renderer);
                if (!SentryApplyGate.IsApplicable(gate))
                {
                    guardedSkips++;
                    AppendGateLine(lines, renderer, gate);
                    LogGuardedSkip(instanceId, gate, renderer, holderName);
                    continue;
                }

                // The holder is the fallback owner when the owner table returns no token. Such a
                // renderer still gets its mesh write, but no deferred texture write is queued for
                // it further down.
                object owner = holder;
                object ownerToken = Owners.OwnerFor(instanceId, SafeInstanceId(renderer));
                if (ownerToken != null)
                {
                    owner = ownerToken;
                }
                else
                {
                    ReportOwnerFallbackOnce();
                    ownerFallbacks++;
                }

                // A null name leaves textureProperties null and skips the whole texture section.
                // An empty name never matches, because CollectTextureTargets skips empty material
                // names.
                string materialName = CleanMaterialName(renderer);
                Dictionary<string, Skins.Manifest.Texture2DProperty> textureProperties =
                    materialName != null && textureTargets.TryGetValue(materialName, out Dictionary<string, Skins.Manifest.Texture2DProperty> propsForMaterial)
                        ? propsForMaterial
                        : null;
                // The baseline is read before ApplyGroupToRawTarget so that any slot id changed by
                // the write can be counted afterwards.
                IReadOnlyDictionary<string, int> beforeTextureIds =
                    textureProperties != null ? ReadTextureIds(renderer, textureProperties) : EmptyTextureIds;

                // A renderer whose call throws is not counted in applied and gets no receipt line.
                try
                {
                    Skins.SkinManager.ApplyGroupToRawTarget(probeGroup, renderer, owner);
                }
                catch (Exception ex)
                {
                    // A renderer Skins cannot target must not cancel the holder's remaining ones,
                    // and GearPartHolder.OnAllPartsSpawned must never see the exception.
                    ReportInternalError(ex);
                    continue;
                }

                (int afterId, string afterName) = DescribeMesh(renderer);
                // applied counts every renderer whose Skins call returned, and sharedMeshChanged
                // counts only those whose mesh instance id differs from before.
                applied++;
                if (beforeId != afterId)
                {
                    sharedMeshChanged++;
                }

                int rendererTextureWritten = 0;
                int rendererTexturePending = 0;
                SentryBindTally rendererBind = new SentryBindTally();
                if (textureProperties != null)
                {
                    // Counted once per renderer whose material matched a target, not once per
                    // texture property.
                    matTargetsFound++;
                    int rendererInstanceId = SafeInstanceId(renderer);
                    int matId = SentryTextureBinder.MaterialId(renderer);
                    // needsBind is read before Record overwrites the entry, so it reflects the
                    // previous apply's material and group.
                    bool needsBind = MaterialBindings.NeedsRebind(
                        rendererInstanceId, matId, probeGroup.Guid);
                    if (needsBind)
                    {
                        matChanged++;
                    }

                    rendererBind = SentryTextureBinder.VerifyAndRepair(
                        renderer, textureProperties, SafeGroupFolder(probeGroup), needsBind);
                    // Recorded after the repair so the next apply compares against this material
                    // and group.
                    MaterialBindings.Record(rendererInstanceId, matId, probeGroup.Guid);
                    _bindTotal.Add(rendererBind);
                    // Slots the binder queued rather than wrote now become this renderer's pending
                    // count, which later gates the flush enqueue.
                    rendererTexturePending = rendererBind.Queued;
                    if (rendererBind.Dead > 0)
                    {
                        ReportBindFailure(instanceId, renderer, holderName, probeGroup.Guid, rendererBind);
                    }

                    if (rendererBind.Unprovable > 0)
                    {
                        ReportBindUnprovable(instanceId, renderer, holderName, probeGroup.Guid, rendererBind);
                    }

                    IReadOnlyDictionary<string, int> afterTextureIds = ReadTextureIds(renderer, textureProperties);
                    foreach (KeyValuePair<string, Skins.Manifest.Texture2DProperty> property in textureProperties)
                    {
                        // A slot counts as written only when its id after the write is non-zero
                        // and differs from before. For example, 1200 to 1350 counts, 1200 to 1200
                        // does not, and any slot reading 0 afterwards never counts.
                        int before = beforeTextureIds.TryGetValue(property.Key, out int beforeInstance)
                            ? beforeInstance
                            : 0;
                        int after = afterTextureIds.TryGetValue(property.Key, out int afterInstance)
                            ? afterInstance
                            : 0;
                        if (after != 0 && after != before)
                        {
                            rendererTextureWritten++;
                        }
                    }

                    textureWritten += rendererTextureWritten;
                    texturePending += rendererTexturePending;

                    // Only a renderer with its own owner token gets a deferred write. A failed
                    // material fetch leaves materialInstance null, and the entry is still offered
                    // to the queue.
                    if (rendererTexturePending > 0 && ownerToken != null)
                    {
                        // The material is fetched HERE, on the main thread (Renderer.material ensures
                        // a per-renderer instance), so the deferred write has a concrete material
                        // instance. The GearPartHolder fallback fetches none.
                        UnityEngine.Material materialInstance = null;
                        try
                        {
                            materialInstance = renderer.material;
                        }
                        catch (Exception ex)
                        {
                            ReportInternalError(ex);
                        }

                        // A false return from Enqueue is only counted in flushRejected for the
                        // receipt; the apply goes on.
                        if (!SentryFlushQueue.Enqueue(
                            instanceId,
                            ownerToken,
                            materialInstance,
                            probeGroup.Guid,
                            SafeRendererName(renderer),
                            renderer,
                            textureProperties,
                            SafeGroupFolder(probeGroup),
                            now))
                        {
                            flushRejected++;
                        }
                    }
                }

                // A renderer counts as proven only if its target mesh resolved to a positive id
                // and now matches it. The -1 that DescribeMesh reports for missing meshes can
                // never match.
                if (entry.HasTarget && entry.TargetMeshId > 0 && afterId == entry.TargetMeshId)
                {
                    satisfied++;
                }

                // The 4096-character check bounds the receipt text, and the applied check limits
                // it to the first MaxRendererLinesPerReceipt applied renderers.
                if (lines.Length < 4096 && applied <= MaxRendererLinesPerReceipt)
                {
                    lines.Append(" | ")
                        .Append(renderer.name)
                        .Append(": ")
                        .Append(beforeName)
                        .Append(" -> ")
                        .Append(afterName)
                        .Append(beforeId == afterId ? " (unchanged)" : string.Empty)
                        .Append(entry.HasTarget ? string.Empty : " [no target]")
                        .Append(textureProperties == null
                            ? string.Empty
                            : " tex(written=" +  rendererTextureWritten + ",pending="
                                + rendererTexturePending + ") bind(" + rendererBind.Describe() + ")");
                }
            }

            // The outcome combines how many targets resolved, how many renderers were proven and
            // how many meshes changed. The policy then turns it into the ledger and lease choices
            // below.
            SentryApplyOutcome outcome = SentryApplyPolicy.ClassifyOutcome(
                resolvedTargetCount, satisfied, sharedMeshChanged);
            // When the ledger is not marked, the next spawn of this holder is not reported as
            // already applied and runs the apply again.
            bool persistLedgerEntry = SentryApplyPolicy.ShouldPersistLedger(outcome);
            if (persistLedgerEntry)
            {
                Ledger.MarkApplied(instanceId, expectedGroupGuid, now);
            }

            // The bridge is checked again here because ShouldLease only looks at the outcome and
            // the proven count.
            bool runLease = SentryLeasePolicy.ShouldLease(outcome, satisfied) && HaveBridge();
            string priorLeaseGroup = FrameLeaseRunner.Lease.GroupOf(instanceId);
            // The lease is dropped both when a lease with a different group must go before a new
            // one is registered and whenever no lease will run.
            if (SentryLeasePolicy.MustReleaseBeforeRegister(runLease, priorLeaseGroup, probeGroup.Guid) || !runLease)
            {
                // Incumbent lease is replaced, or the apply ended UNPROVEN — either way the old
                // group's pin must not survive into the next scan.
                DropLease(instanceId);
                priorLeaseGroup = string.Empty;
            }

            if (runLease)
            {
                IReadOnlyList<string> leaseKeys = CollectLeaseKeys(probeGroup);
                // A group with no texture cache keys runs no lease even when runLease is true.
                if (leaseKeys.Count > 0)
                {
                    FrameLeaseRunner.Apply(instanceId, holder, probeGroup.Guid, leaseKeys);
                }
            }

            // All ledger, lease and owner work is already done at this point, so a spent budget
            // suppresses only the log line.
            if (!ApplyReceipts.TryTake(out int receiptNumber))
            {
                return;
            }

            string message = "[SentrySkinCompat] RECEIPT#" + receiptNumber.ToString()
                + " APPLY gear=" + binding.GearPersistentId.ToString()
                + " group=" + probeGroup.Guid
                + " holder='" + holderName + "'"
                + " instance=" + instanceId.ToString()
                + " renderers=" + renderers.Count.ToString()
                + " meshTargets=" + meshTargetCount.ToString()
                + " resolvedTargets=" + resolvedTargetCount.ToString()
                + " satisfiedBefore=" + satisfiedBefore.ToString()
                + " applied=" + applied.ToString()
                + " sharedMeshChanged=" + sharedMeshChanged.ToString()
                + " proven=" + satisfied.ToString()
                + " outcome=" + outcome.ToString()
                + " matTargets=" + matTargetsFound.ToString()
                + " texWritten=" + textureWritten.ToString()
                + " texPending=" + texturePending.ToString()
                + " texBind=" + _bindTotal.Describe()
                + " matChanged=" + matChanged.ToString()
                + " guarded=" + guardedSkips.ToString()
                + " flushRejected=" + flushRejected.ToString()
                + " ownerFallbacks=" + ownerFallbacks.ToString()
                + " ledgerPersisted=" + persistLedgerEntry.ToString()
                + " lease=" + (runLease ? FrameLeaseRunner.Lease.KeysOf(instanceId).Count.ToString() + " key(s)" : "none")
                + " nullPlayfabItemInstanceId=" + nullPlayfab.ToString()
                + " selection=" + selectionSource
                + (_bindTotal.FailureCount > 0
                    ? (" texFail=[" + _bindTotal.DescribeFailures() + "]")
                    : string.Empty);

            // An unproven apply logs as a warning with the reason, while every other outcome logs
            // as info.
            if (outcome == SentryApplyOutcome.Unproven)
            {
                Plugin.LogSource?.LogWarning(message + lines.ToString()
                    + " -- UNPROVEN: no renderer holds this group's target mesh; ledger entry"
                    + " withheld, texture lease dropped, next OnAllPartsSpawned retries.");
                return;
            }

            Plugin.LogSource?.LogInfo(message + lines.ToString());
        }

        /// <summary>
        /// Logs one warning per failure index in the tally. The cause key is 100 + j, so failure
        /// slot 0 of instance 7 checks (7, 100) and slot 1 checks (7, 101). The loop stops at the
        /// first spent budget.
        /// </summary>
        private static void ReportBindFailure(
            int instanceId,
            UnityEngine.MeshRenderer renderer,
            string holderName,
            string groupGuid,
            SentryBindTally bind)
        {
            for (int j = 0; j < bind.Failures.Count; j++)
            {
                if (!BindFailureSkips.ShouldLog(instanceId, 100 + j))
                {
                    continue;
                }

                if (!BindFailureReceipts.TryTake(out int i))
                {
                    return;
                }

                Plugin.LogSource?.LogWarning("[SentrySkinCompat] RECEIPT#" + i + " TEXTURE BIND FAILED "
                    + bind.Failures[j]
                    + " renderer='" + SafeRendererName(renderer) + "' holder='" + holderName
                    + "' instance=" + instanceId.ToString() + " group=" + groupGuid
                    + " -- that slot does not hold the group's atlas, so the turret renders"
                    + " black there.");
            }
        }

        // Question-mark detections get their own once-per-cause receipt, so a user on Info still
        // sees "a slot was skipped because it cannot be proven mine" — it is never a
        // "bind FAILED" and never implies a black-render claim.
        private static void ReportBindUnprovable(
            int instanceId, UnityEngine.MeshRenderer renderer, string holderName,
            string groupGuid, SentryBindTally bind)
        {
            // Works like ReportBindFailure, with cause keys 200 + j in its own skip ledger and
            // budget. The note for index j comes from UnprovableNote.
            for (int j = 0; j < bind.UnprovableCount; j++)
            {
                if (!BindUnprovableSkips.ShouldLog(instanceId, 200 + j))
                {
                    continue;
                }

                if (!BindUnprovableReceipts.TryTake(out int i))
                {
                    return;
                }

                Plugin.LogSource?.LogInfo("[SentrySkinCompat] RECEIPT#" + i
                    + " TEXTURE BIND UNPROVABLE " + UnprovableNote(bind, j)
                    + " renderer='" + SafeRendererName(renderer) + "'"
                    + " holder='" + holderName + "' instance=" + instanceId.ToString()
                    + " group=" + groupGuid
                    + " -- this slot is not provably the compat plugin's own (material gone or"
                    + " no resolvable cache key), so it is not counted as a failed bind and no"
                    + " black-render claim is made.");
            }
        }

        /// <summary>
        /// Splits the tally's unprovable description on ';' and returns entry index. For "a;b",
        /// index 1 gives "b" and index 2 gives the placeholder, which is also returned if the
        /// description throws.
        /// </summary>
        private static string UnprovableNote(SentryBindTally bind, int index)
        {
            try
            {
                string[] parts = bind.DescribeUnprovable().Split(';');
                return index < parts.Length ? parts[index] : "slot=? reason=?";
            }
            catch
            {
                return "slot=? reason=?";
            }
        }

        /// <summary>
        /// Teardown in the order ledger, lease, owners, so a later spawn of the same instance id
        /// starts with no applied entry. DropLease and ReleaseOwners report their own errors;
        /// anything else thrown here is dropped.
        /// </summary>
        public static void ForgetHolder(GearPartHolder holder)
        {
            if (holder == null)
            {
                return;
            }

            try
            {
                int instanceId = holder.GetInstanceID();
                Ledger.Forget(instanceId);
                DropLease(instanceId);
                ReleaseOwners(instanceId);
            }
            catch
            {
                // Teardown hook: nothing to report, nothing to unwind.
            }
        }

        /// <summary>
        /// All four must be true. The same conjunction gates both the apply and the lease, and
        /// BridgeGates prints the same four values.
        /// </summary>
        private static bool HaveBridge()
        {
            return Plugin.LeaseReady
                && TextureLibraryBridge.Available
                && SkinsLeaseAccessors.IsAvailable
                && SentryTextureAccess.Available;
        }

        /// <summary>
        /// Set by the first refused apply, so any later refusal in the session is silent.
        /// </summary>
        private static bool _bridgeClosedLogged;

        // Once per session: the decision matrix said Apply, but the bridge said no. That is a
        // Skins-version or binary incompatibility — loud, then fail-closed.
        private static void ReportBridgeClosedOnce(string holderName, int instanceId)
        {
            if (_bridgeClosedLogged)
            {
                return;
            }

            _bridgeClosedLogged = true;
            Plugin.LogSource?.LogError("[SentrySkinCompat] apply REFUSED for '" + holderName
                + "' (instanceId=" + instanceId.ToString() + ") although the decision was Apply,"
                + " because the Skins reflection bridge is closed: " + BridgeGates()
                + ". Nothing is applied and the existing lease/owners are handed back (fail-closed,"
                + " logged once per session). A false textureAccess means TextureLibrary.Load/"
                + "TryGetCached did not bind; see the bind diagnostic above.");
        }

        /// <summary>
        /// Shows which of the four bridge conditions is false, for the spawn receipt and the
        /// refusal error.
        /// </summary>
        private static string BridgeGates()
        {
            return "leaseReady=" + Plugin.LeaseReady.ToString()
                + " textureLibraryBridge=" + TextureLibraryBridge.Available.ToString()
                + " skinsLeaseAccessors=" + SkinsLeaseAccessors.IsAvailable.ToString()
                + " textureAccess=" + SentryTextureAccess.Available.ToString();
        }

        /// <summary>
        /// One info line per spawn while the budget lasts. After that a single warning reports the
        /// budget size and later spawns are silent.
        /// </summary>
        private static void LogSpawnReceipt(
            in SentrySpawnObservation observation,
            SentryDecisionResult decision,
            string bridge)
        {
            if (!SpawnReceipts.TryTake(out int number))
            {
                if (!_spawnBudgetReported)
                {
                    _spawnBudgetReported = true;
                    Plugin.LogSource?.LogWarning(SentrySpawnReceipt
                        .Exhausted(SpawnReceipts.Max));
                }

                return;
            }

            Plugin.LogSource?.LogInfo(SentrySpawnReceipt.Format(
                number, observation, decision, bridge));
        }

        // Lease teardowns are best-effort and must never escape into the engine's spawn path.
        private static void DropLease(int instanceId)
        {
            try
            {
                FrameLeaseRunner.Drop(instanceId);
            }
            catch (Exception ex)
            {
                ReportInternalError(ex);
            }
        }

        // Hands back this holder's renderer pins. The owner entry is forgotten only when every
        // token was released and none is still held by a pending texture write.
        private static void ReleaseOwners(int instanceId)
        {
            // Tokens still held by a queued flush are skipped. If three tokens exist and one is
            // held, the log reads 1 released fewer than the total and the holder entry stays in
            // the table. Only the first release exception is kept and reported.
            IReadOnlyList<object> tokens = Owners.TokensOf(instanceId);
            if (tokens.Count == 0)
            {
                return;
            }

            int released = 0;
            int skippedInFlight = 0;
            Exception releaseError = null;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (SentryFlushQueue.IsHeld(instanceId, tokens[i]))
                {
                    // A pending flush still references this token's material; the entry stays.
                    skippedInFlight++;
                    continue;
                }

                try
                {
                    Skins.SkinManager.ReleaseOwner(tokens[i]);
                    released++;
                }
                catch (Exception ex)
                {
                    if (releaseError == null)
                    {
                        releaseError = ex;
                    }
                }
            }

            // The entry is forgotten only when nothing failed and nothing was skipped. A failure
            // is reported, while a skip alone leaves the entry silently.
            if (releaseError == null && skippedInFlight == 0)
            {
                Owners.Forget(instanceId);
            }
            else if (releaseError != null)
            {
                // Logged, not swallowed: a failed release must not read as a clean release.
                ReportInternalError(releaseError);
            }

            Plugin.LogSource?.LogInfo("[SentrySkinCompat] released " + released.ToString()
                + "/" + tokens.Count.ToString() + " renderer owner(s) of holder instance "
                + instanceId.ToString()
                + (skippedInFlight > 0
                    ? " (" + skippedInFlight.ToString()
                        + " kept alive until the deferred texture write lands)"
                    : string.Empty)
                + " (Skins texture + mesh pins).");
        }

        // Single-token release: a failed release → false, the table keeps the entry.
        // Returns whether the release actually ran.
        internal static bool ReleaseToken(object token, int instanceId)
        {
            if (token == null)
            {
                return false;
            }

            try
            {
                Skins.SkinManager.ReleaseOwner(token);
            }
            catch (Exception ex)
            {
                ReportInternalError(ex);
                return false;
            }

            Owners.ForgetToken(instanceId, token);
            return true;
        }

        /// <summary>
        /// The cap values in the warning come from SentryOwnerTable, so the text matches the limits
        /// that refused the token.
        /// </summary>
        private static void ReportOwnerFallbackOnce()
        {
            if (_ownerFallbackLogged)
            {
                return;
            }

            _ownerFallbackLogged = true;
            Plugin.LogSource?.LogWarning("[SentrySkinCompat] renderer owner table refused a token (table cap "
                + SentryOwnerTable.MaxHolders + " holders x " + SentryOwnerTable.MaxOwnersPerHolder
                + " renderers): falling back to the shared GearPartHolder for that renderer, which can"
                + " starve its deferred texture write. Logged once.");
        }

        // Exact ordinal comparison against the lease's current group — a selection change while a
        // holder is still instantiated must not let the old lease's values overwrite the new write.
        private static bool SelectionChanged(int instanceId, string groupGuid)
        {
            string leasedGroup = FrameLeaseRunner.Lease.GroupOf(instanceId);
            return leasedGroup.Length > 0
                && !string.Equals(leasedGroup, groupGuid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Groups the group's texture properties by the material name they target. When two targets
        /// share a material name, the first entry for a property key wins. An exception stops the
        /// walk and returns whatever was collected so far.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Skins.Manifest.Texture2DProperty>> CollectTextureTargets(Skins.Manifest.SkinGroup group)
        {
            Dictionary<string, Dictionary<string, Skins.Manifest.Texture2DProperty>> targets =
                new Dictionary<string, Dictionary<string, Skins.Manifest.Texture2DProperty>>(StringComparer.Ordinal);
            try
            {
                foreach (Skins.Manifest.MaterialTarget target in SkinsLeaseAccessors.MaterialTargetsForLease(group))
                {
                    if (target == null || string.IsNullOrEmpty(target.MaterialNameToMatch))
                    {
                        continue;
                    }

                    if (!targets.TryGetValue(target.MaterialNameToMatch, out Dictionary<string, Skins.Manifest.Texture2DProperty> propertiesForMaterial))
                    {
                        propertiesForMaterial = new Dictionary<string, Skins.Manifest.Texture2DProperty>(StringComparer.Ordinal);
                        targets[target.MaterialNameToMatch] = propertiesForMaterial;
                    }

                    foreach (KeyValuePair<string, Skins.Manifest.IMaterialProperty> property in target.Properties)
                    {
                        if (property.Value is Skins.Manifest.Texture2DProperty textureProperty
                            && !propertiesForMaterial.ContainsKey(property.Key))
                        {
                            propertiesForMaterial[property.Key] = textureProperty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ReportInternalError(ex);
            }

            return targets;
        }

        /// <summary>
        /// Reads the shared material, so no per-renderer instance is created just to take the
        /// baseline. It returns an empty map when there are no properties or the material is
        /// missing or unreadable.
        /// </summary>
        private static IReadOnlyDictionary<string, int> ReadTextureIds(
            UnityEngine.MeshRenderer renderer,
            Dictionary<string, Skins.Manifest.Texture2DProperty> properties)
        {
            Dictionary<string, int> ids = new Dictionary<string, int>(properties.Count, StringComparer.Ordinal);
            if (properties.Count == 0)
            {
                return ids;
            }

            UnityEngine.Material material;
            try
            {
                material = renderer.sharedMaterial;
            }
            catch (Exception ex)
            {
                ReportInternalError(ex);
                return ids;
            }

            if (material == null)
            {
                return ids;
            }

            // An unreadable property id scores 0 (no baseline captured) rather than comparing as
            // changed: an erroring renderer then counts as "texture unwritten", never as proof.
            foreach (string propertyName in properties.Keys)
            {
                try
                {
                    UnityEngine.Texture texture = material.GetTexture(propertyName);
                    // A texture that IsAlive rejects scores 0 like a missing one, so a destroyed
                    // texture never counts as written.
                    ids[propertyName] = SentryTextureBinder.IsAlive(texture) ? texture.GetInstanceID() : 0;
                }
                catch
                {
                    ids[propertyName] = 0;
                }
            }

            return ids;
        }

        /// <summary>
        /// Reads renderer.material and passes its name through SentryMaterialName.Clean, the same
        /// cleaning the texture target map is keyed against.
        /// </summary>
        private static string CleanMaterialName(UnityEngine.MeshRenderer renderer)
        {
            // An unreadable name reads as "" and simply never matches a target — never an
            // exception into OnAllPartsSpawned.
            try
            {
                UnityEngine.Material material = renderer.material;
                return material == null
                    ? string.Empty
                    : SentryMaterialName.Clean(material.name);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A missing or unreadable folder becomes an empty string for the binder and the flush
        /// queue.
        /// </summary>
        private static string SafeGroupFolder(Skins.Manifest.SkinGroup group)
        {
            try
            {
                return group.FolderPath ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static int SafeInstanceId(UnityEngine.MeshRenderer renderer)
        {
            // A dead native object cannot report an id; 0 means "renderer is gone".
            try
            {
                return renderer.GetInstanceID();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds the texture cache keys a lease pins. Null and empty keys are skipped and
        /// duplicates are dropped by ordinal string equality. An exception returns the keys
        /// gathered so far, which may be none, and then no lease is applied.
        /// </summary>
        private static IReadOnlyList<string> CollectLeaseKeys(Skins.Manifest.SkinGroup group)
        {
            List<string> keys = new List<string>();
            try
            {
                string folder = group.FolderPath;
                foreach (Skins.Manifest.MaterialTarget target in SkinsLeaseAccessors.MaterialTargetsForLease(group))
                {
                    foreach (KeyValuePair<string, Skins.Manifest.IMaterialProperty> property in target.Properties)
                    {
                        if (!(property.Value is Skins.Manifest.Texture2DProperty textureProperty))
                        {
                            continue;
                        }

                        string key = SkinsLeaseAccessors.CacheKeyForLease(textureProperty, folder ?? string.Empty);
                        if (!string.IsNullOrEmpty(key) && !keys.Contains(key))
                        {
                            keys.Add(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ReportInternalError(ex);
            }

            return keys;
        }

        // Budgeted error line.
        public static void ReportInternalError(Exception ex)
        {
            if (!ErrorReceipts.TryTake(out int receiptNumber))
            {
                return;
            }

            Plugin.LogSource?.LogError("[SentrySkinCompat] RECEIPT#" + receiptNumber.ToString()
                + " internal error: " + ex);
        }

        /// <summary>
        /// Returns seconds since startup from Unity; if the read throws, the time is 0.0 and ledger
        /// ages are measured from that.
        /// </summary>
        private static double NowSeconds()
        {
            try
            {
                return UnityEngine.Time.realtimeSinceStartup;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// A missing GearIDRange, an empty instance id and a read that throws all report true, and
        /// the policy receives that flag.
        /// </summary>
        private static bool IsPlayfabItemInstanceIdNull(GearPartHolder holder)
        {
            try
            {
                GearIDRange gearIdRange = holder.GearIDRange;
                if (gearIdRange == null)
                {
                    return true;
                }

                return string.IsNullOrEmpty(gearIdRange.PlayfabItemInstanceId);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Uses Unity's default GetComponentsInChildren, which leaves out renderers on inactive
        /// objects, and drops null entries. The result is the list that every later count in
        /// TryApply is based on.
        /// </summary>
        private static List<UnityEngine.MeshRenderer> CollectRenderers(GearPartHolder holder)
        {
            List<UnityEngine.MeshRenderer> results = new List<UnityEngine.MeshRenderer>(32);
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<UnityEngine.MeshRenderer> all =
                holder.GetComponentsInChildren<UnityEngine.MeshRenderer>();
            if (all == null)
            {
                return results;
            }

            foreach (UnityEngine.MeshRenderer renderer in all)
            {
                if (renderer != null)
                {
                    results.Add(renderer);
                }
            }

            return results;
        }

        /// <summary>
        /// Cleans the mesh and material names with Skins' NameUtils, asks the group for a matching
        /// MeshTarget, and acquires its mesh with the given owner. For example, 5 renderers where 3
        /// match a target, 2 of those acquire a mesh and 1 already shows it give counts of 3, 2 and
        /// 1. A renderer that throws is still added, with no target.
        /// </summary>
        private static List<RendererProbe> ProbeRenderers(List<UnityEngine.MeshRenderer> renderers,
            Skins.Manifest.SkinGroup group, object owner,
            out int meshTargets, out int resolvedTargets, out int satisfied)
        {
            List<RendererProbe> probes = new List<RendererProbe>(renderers.Count);
            meshTargets = 0;
            resolvedTargets = 0;
            satisfied = 0;
            Skins.Manifest.MeshTarget target = null;
            foreach (UnityEngine.MeshRenderer renderer in renderers)
            {
                RendererProbe probe = new RendererProbe { Renderer = renderer };
                probe.CurrentMeshId = DescribeMesh(renderer).Item1;
                try
                {
                    UnityEngine.MeshFilter filter = renderer.GetComponent<UnityEngine.MeshFilter>();
                    UnityEngine.Mesh sharedMesh = filter == null ? null : filter.sharedMesh;
                    UnityEngine.Material material = renderer.sharedMaterial;
                    string meshName = sharedMesh == null ? string.Empty : Skins.Utils.NameUtils.GetCleanName(sharedMesh.name);
                    string materialName = material == null ? string.Empty : Skins.Utils.NameUtils.GetCleanName(material.name);
                    if (meshName.Length > 0 && group.TryGetMeshTarget(meshName, materialName, ref target) && target != null)
                    {
                        meshTargets += 1;
                        UnityEngine.Mesh acquired = target.Acquire(owner);
                        if (acquired != null)
                        {
                            resolvedTargets += 1;
                            probe.HasTarget = true;
                            probe.TargetMeshId = acquired.GetInstanceID();
                            probe.Satisfied = probe.CurrentMeshId == probe.TargetMeshId;
                            if (probe.Satisfied)
                            {
                                satisfied += 1;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportInternalError(ex);
                }

                probes.Add(probe);
            }

            return probes;
        }

        // Mesh identity + name. A missing renderer, filter or mesh (or an unreadable one) reports
        // id -1 with a "<...>" name: a never-matching value, never an exception into
        // OnAllPartsSpawned.
        private static (int, string) DescribeMesh(UnityEngine.MeshRenderer renderer)
        {
            try
            {
                if (renderer == null)
                {
                    return (-1, "<renderer gone>");
                }

                UnityEngine.MeshFilter filter = renderer.GetComponent<UnityEngine.MeshFilter>();
                if (filter == null)
                {
                    return (-1, "<no MeshFilter>");
                }

                UnityEngine.Mesh mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    return (-1, "<null sharedMesh>");
                }

                return (mesh.GetInstanceID(), mesh.name);
            }
            catch
            {
                return (-1, "<unreadable>");
            }
        }

        /// <summary>
        /// Decisions classed None log nothing. StableState decisions are deduplicated per holder
        /// instance and decision and use their own small budget. Every other skip class spends the
        /// shared skip budget without deduplication.
        /// </summary>
        private static void LogSkip(
            SentryDecisionResult decision,
            string holderName,
            int instanceId,
            string selectionSource)
        {
            SkipReceiptClass skipClass = SentryApplyPolicy.ClassifySkip(decision.Decision);
            ReceiptBudget budget;
            if (skipClass == SkipReceiptClass.None)
            {
                return;
            }

            if (skipClass == SkipReceiptClass.StableState)
            {
                if (!StableSkips.ShouldLog(instanceId, decision.Decision))
                {
                    return;
                }

                budget = StableStateReceipts;
            }
            else
            {
                budget = SkipReceipts;
            }

            if (!budget.TryTake(out int receiptNumber))
            {
                return;
            }

            string message = "[SentrySkinCompat] RECEIPT#" + receiptNumber.ToString()
                + " SKIP " + decision.Decision.ToString()
                + " gear=" + (decision.Binding != null ? decision.Binding.GearPersistentId.ToString() : "?")
                + " holder='" + holderName + "'"
                + " instance=" + instanceId.ToString()
                + " selection=" + selectionSource
                + " detail=" + decision.Detail;
            Plugin.LogSource?.LogInfo(message);
        }

        /// <summary>
        /// Collects three facts (filter present, mesh present, material present) and lets
        /// SentryApplyGate judge them. A read that throws gives Unreadable, which TryApply treats
        /// like any failed gate.
        /// </summary>
        private static SentryRendererGate EvaluateGate(UnityEngine.MeshRenderer renderer)
        {
            try
            {
                UnityEngine.MeshFilter filter = renderer.GetComponent<UnityEngine.MeshFilter>();
                bool hasFilter = filter != null;
                bool hasMesh = filter != null && filter.sharedMesh != null;
                bool hasMaterial = renderer.sharedMaterial != null;
                return SentryApplyGate.Check(hasFilter, hasMesh, hasMaterial);
            }
            catch
            {
                return SentryRendererGate.Unreadable;
            }
        }

        /// <summary>
        /// Only the 4096-character limit applies here, so guarded renderers still get a line after
        /// the applied-renderer line count is used up.
        /// </summary>
        private static void AppendGateLine(StringBuilder lines, UnityEngine.MeshRenderer renderer, SentryRendererGate gate)
        {
            if (lines.Length >= 4096)
            {
                return;
            }

            lines.Append(" | ")
                .Append(SafeRendererName(renderer))
                .Append(": [skip: ")
                .Append(SentryApplyGate.Describe(gate))
                .Append(']');
        }

        /// <summary>
        /// Used wherever a renderer may already be destroyed; a null name and a failed read give
        /// different placeholders.
        /// </summary>
        private static string SafeRendererName(UnityEngine.MeshRenderer renderer)
        {
            try
            {
                return renderer.name ?? "<unnamed>";
            }
            catch
            {
                return "<unreadable>";
            }
        }

        /// <summary>
        /// Deduplicated per holder instance and gate value, so each kind of gate failure on a
        /// holder is logged at most once while the guarded budget lasts.
        /// </summary>
        private static void LogGuardedSkip(int instanceId, SentryRendererGate gate, UnityEngine.MeshRenderer renderer, string holderName)
        {
            if (!GuardedSkips.ShouldLog(instanceId, (int)gate))
            {
                return;
            }

            if (!GuardedReceipts.TryTake(out int receiptNumber))
            {
                return;
            }

            Plugin.LogSource?.LogInfo("[SentrySkinCompat] RECEIPT#" + receiptNumber.ToString()
                + " SKIP renderer guard (" + SentryApplyGate.Describe(gate)
                + ") on '" + SafeRendererName(renderer) + "' of holder '" + holderName
                + "' instance=" + instanceId.ToString()
                + " -- Skins' ApplyGroupToRawTarget would throw a"
                + " NullReferenceException there (SkinManager.cs:296-297); the renderer is left untouched.");
        }
    }
}
