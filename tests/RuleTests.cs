/*
 * Checks the pure decision, bookkeeping and binding rules one branch at a time. The inputs are
 * plain counts, strings and delegates, so no engine objects are involved. Most tests feed a
 * crafted input and compare the enum, reason string or tuple that comes back. The table tests
 * build up state through a sequence of calls, so the order of calls within each test matters.
 */
using System;
using System.Linq;
using System.Threading;
using JalvaTor.SentrySkinCompat.Pure;
using Xunit;
using static JalvaTor.SentrySkinCompat.Pure.SentryApplyOutcome;
using static JalvaTor.SentrySkinCompat.Pure.SentryDecision;
using static JalvaTor.SentrySkinCompat.Pure.SentryOfferResult;

namespace JalvaTor.SentrySkinCompat.Tests;

/// <summary>The rules in src/Pure that the jobs rest on, each branch once.</summary>
public sealed class RuleTests
{
    private const string RsgHolder = "GearPartHolder_Autotek 51 RSG(Clone)";
    private const string RsgGroup = "jalvator.sentry-rsg";

    [Fact]
    public void DecideRefusesAtTheFirstGateThatFailsInOrder()
    {
        // Going by the cases below, a zero in the first, second or third count trips the renderer,
        // mesh-target or resolved-target gate in that order. The fourth count and the flag
        // describe how many targets already show the group and whether the ledger records it.
        var ready = new SentryProbe(2, 2, 2, 0, false);
        SentryDecision Decide(string holder, string selected, bool registered, SentryProbe probe) =>
            SentryApplyPolicy.Decide(holder, selected, registered, probe, true).Decision;

        Assert.Equal(SkipNotSentry, Decide("GearPartHolder_Shotgun(Clone)", RsgGroup, true, ready));
        // A selection made only of whitespace counts as missing, not as a mismatch.
        Assert.Equal(SkipSelectionMissing, Decide(RsgHolder, " ", true, ready));
        // A mismatch is reported before the group's registration is looked at.
        Assert.Equal(SkipSelectionMismatch, Decide(RsgHolder, "jalvator.sentry-meduza", false, ready));
        // The selection matches whatever its letter case.
        Assert.Equal(SkipGroupUnavailable, Decide(RsgHolder, "JALVATOR.SENTRY-RSG", false, ready));
        // Registration has passed here, so only the probe counts decide from this point on.
        Assert.Equal(SkipNoRenderers, Decide(RsgHolder, RsgGroup, true, new SentryProbe(0, 2, 2, 0, false)));
        Assert.Equal(SkipNoMeshTarget, Decide(RsgHolder, RsgGroup, true, new SentryProbe(2, 0, 0, 0, false)));
        Assert.Equal(SkipMeshTargetUnresolved, Decide(RsgHolder, RsgGroup, true, new SentryProbe(2, 2, 0, 0, false)));
        // The ledger alone never skips: the mesh reads must prove every resolved target.
        Assert.Equal(Apply, Decide(RsgHolder, RsgGroup, true, new SentryProbe(2, 2, 2, 1, true)));
        Assert.Equal(SkipAlreadyApplied, Decide(RsgHolder, RsgGroup, true, new SentryProbe(2, 2, 2, 2, true)));
    }

    [Fact]
    public void OnlyAProvenOutcomeIsLedgeredAndLeased()
    {
        // In these cases a zero second count gives Unproven. A second count equal to the first
        // with a zero third count gives ProvenAlreadyTarget. The other mixes here are Proven.
        Assert.Equal(Unproven, SentryApplyPolicy.ClassifyOutcome(2, 0, 2));
        Assert.Equal(ProvenAlreadyTarget, SentryApplyPolicy.ClassifyOutcome(2, 2, 0));
        Assert.Equal(Proven, SentryApplyPolicy.ClassifyOutcome(2, 1, 0));
        Assert.Equal(Proven, SentryApplyPolicy.ClassifyOutcome(2, 2, 1));
        Assert.False(SentryApplyPolicy.ShouldPersistLedger(Unproven));
        Assert.True(SentryApplyPolicy.ShouldPersistLedger(ProvenAlreadyTarget));
        Assert.True(SentryLeasePolicy.ShouldLease(Proven, 2));
        Assert.True(SentryLeasePolicy.ShouldLease(ProvenAlreadyTarget, 2));
        Assert.False(SentryLeasePolicy.ShouldLease(Unproven, 2));
        // A proven outcome with a zero count still takes no lease.
        Assert.False(SentryLeasePolicy.ShouldLease(Proven, 0));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData(" gearpartholder_Autotek 51 RSG (1)(Clone) ", "Autotek 51 RSG")]
    [InlineData("GearPartHolder_Mechatronic SGB3 (12345)", "Mechatronic SGB3 (12345)")]
    [InlineData("(3)", "(3)")]
    [InlineData("RAD Labs Meduza", "RAD Labs Meduza")]
    public void NormalizeHolderNameStripsThePrefixCloneAndCounterMarks(string raw, string expected) =>
        Assert.Equal(expected, SentryMatrix.NormalizeHolderName(raw));

    [Theory]
    [InlineData("GearPartHolder_Shotgun", "Autotek 51 RSG=my.rsg-skin", "not-a-sentry")]
    [InlineData(RsgHolder, "", "no-overrides-configured")]
    [InlineData("RAD Labs Meduza", "Autotek 51 RSG=my.rsg-skin", "no-override-for-rad-labs-meduza")]
    [InlineData(RsgHolder, "Autotek 51 RSG=short", "invalid-guid:length(5)")]
    [InlineData(RsgHolder, "Autotek 51 RSG=my/rsg-skin", "invalid-guid:illegal-char(/)")]
    [InlineData(RsgHolder, "Autotek 51 RSG=my..rsg-skin", "invalid-guid:path-traversal")]
    [InlineData(RsgHolder, "Autotek 51 RSG=JALVATOR.SENTRY-RSG", "override-equals-shared-guid:jalvator.sentry-rsg")]
    [InlineData(RsgHolder, "Autotek 51 RSG=my.skin-01;RAD Labs Meduza= MY.SKIN-01", "duplicate-guid-shared-with-rad-labs-meduza")]
    [InlineData(RsgHolder, " autotek 51 rsg = my.rsg-skin ", "profile-local-override")]
    public void TryResolveExpectedGuidTakesOnlyAUsableOverrideOfTheSentrysOwn(string holder, string overrides, string reason)
    {
        // Each "name=guid" pair becomes one map entry exactly as written, spaces and case
        // included, so the method itself must trim and compare without case. The last two rows
        // depend on that.
        var map = overrides.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('='))
            .ToDictionary(pair => pair[0], pair => pair[1]);
        bool resolved = SentryGroupMap.TryResolveExpectedGuid(holder, map, out _, out string guid, out string actual);
        Assert.Equal(reason, actual);
        Assert.Equal(reason == "profile-local-override", resolved);
        // The guid out value stays empty unless the override is taken.
        Assert.Equal(resolved ? "my.rsg-skin" : string.Empty, guid);
    }

    [Fact]
    public void ReplaceKeysHoldsTheNewSetReleasesTheRestAndStaysBounded()
    {
        var table = new SentryLeaseTable();
        // The duplicate "a" and the empty key are dropped, so two keys are held, and Added marks
        // the holder's first registration.
        LeaseRegisterResult first = table.ReplaceKeys(1, "G1", new[] { "a", "b", "a", "" });
        Assert.Equal(new[] { "a", "b" }, first.Held);
        Assert.True(first.Added);
        LeaseRegisterResult same = table.ReplaceKeys(1, "G1", new[] { "b", "c" });
        Assert.Equal(new[] { "b", "c" }, same.Held);
        // Within the same group, only the key that left the set, "a", is released.
        Assert.Equal(new[] { "a" }, same.Release);
        // A group change releases every old key, even one the new set names again.
        LeaseRegisterResult moved = table.ReplaceKeys(1, "G2", new[] { "c", "d" });
        Assert.Equal(new[] { "d" }, moved.Held);
        Assert.Equal(new[] { "b", "c" }, moved.Release);
        // A reset to a key already held keeps it.
        Assert.Equal(new[] { "d" }, table.ResetTo(1, "G2", "d").Held);
        // Twenty keys are offered, but Held is capped at MaxKeysPerHolder.
        Assert.Equal(SentryLeaseTable.MaxKeysPerHolder, table.ReplaceKeys(2, "G1", Enumerable.Range(0, 20).Select(i => "k" + i).ToArray()).Held.Count);
        // At the holder cap a new holder evicts the lowest id, and its keys are released.
        for (int id = 3; id <= SentryLeaseTable.MaxHolders; id++)
        {
            table.ReplaceKeys(id, "G1", new[] { "x" + id });
        }
        // Holder 100 is one past the cap and evicts holder 1, the lowest id, whose only key by
        // then is "d".
        Assert.Equal(new[] { "d" }, table.ReplaceKeys(100, "G1", new[] { "y" }).Release);
        Assert.Empty(table.KeysOf(1));
        // Two threads that register a key each for one holder at once keep both keys.
        for (int i = 0; i < 500; i++)
        {
            var shared = new SentryLeaseTable();
            var start = new Barrier(2);
            Thread[] threads = new[] { "a", "b" }.Select(key => new Thread(() =>
            {
                start.SignalAndWait();
                shared.Register(1, "G1", key);
            })).ToArray();
            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());
            Assert.Equal(2, shared.KeysOf(1).Count);
        }
    }

    [Fact]
    public void WhatIsForgottenOrAbortedLeavesNothingThatALaterRecordTripsOver()
    {
        // The engine gives negative instance ids too.
        var owners = new SentryOwnerTable();
        Assert.True(owners.ForgetToken(1, owners.OwnerFor(1, -42)));
        Assert.Equal(0, owners.HolderCount);

        var pins = new SentryPinLedger(4);
        pins.Begin(RsgGroup);
        pins.RecordKey("old");
        pins.Abort();
        pins.Begin(RsgGroup);
        pins.RecordAcquired();
        pins.RecordKey("new");
        Assert.True(pins.Commit());
        // The predicate accepts only "new", so the check fails if the key recorded before Abort
        // survived into the committed pin.
        Assert.True(pins.Reverify(RsgGroup, key => key == "new"));

        // A renderer forgotten and recorded again is the newest, so the next one over the cap
        // evicts the earliest other renderer.
        var bindings = new SentryMaterialBindingLedger();
        for (int id = 1; id <= SentryMaterialBindingLedger.Capacity; id++)
        {
            bindings.Record(id, 5, RsgGroup);
        }
        bindings.Forget(1);
        // Recording again after Forget makes renderer 1 the newest entry, so renderer 2 becomes
        // the oldest.
        bindings.Record(1, 6, RsgGroup);
        // Id 1000 is one entry over Capacity, so it evicts renderer 2 while renderer 1 survives.
        bindings.Record(1000, 5, RsgGroup);
        Assert.Equal((true, false), (bindings.TryGet(1, out _, out _), bindings.TryGet(2, out _, out _)));
    }

    [Fact]
    public void OfferKeepsOneRowPerHolderAndTokenAndRefusesBeforeChangingIt()
    {
        // Rows are keyed by the payload's MaterialId, and a capacity of 1 lets the last Offer test
        // the full case with only one row.
        var table = new SentryFlushTable(payload => ((Payload)payload).MaterialId, capacity: 1);
        var token = new object();
        SentryQueueRequest Request(object? owner, int materialId, int slots = 4) =>
            new SentryQueueRequest(7, owner, materialId, slots, "Turret_Base_1", RsgGroup, "folder", 5, 20);

        // A null owner is refused with the same no-material result as a zero material id.
        Assert.Equal(RejectedNoMaterial, table.Offer(Request(null, 11), null, out _, out _));
        Assert.Equal(Added, table.Offer(Request(token, 11), null, out _, out _));
        var row = new Payload(7, token) { MaterialId = 11 };
        // Offer only reports Added. The row enters the table through TryAdd, after which the same
        // holder, token and material get that row back as Reused.
        Assert.True(table.TryAdd(row, Request(token, 11)));
        Assert.Equal(Reused, table.Offer(Request(token, 11), null, out ISentryQueuePayload? reused, out _));
        Assert.Same(row, reused);
        // Both refusals here come before the re-point, so the row must still hold material 11 and
        // three ticks when Repointed runs.
        Assert.Equal(RejectedNoMaterial, table.Offer(Request(token, 0), null, out _, out _));
        Assert.Equal(RejectedNoSlot, table.Offer(Request(token, 12, slots: 0), null, out _, out _));
        row.Ticks = 3;
        Assert.Equal(Repointed, table.Offer(Request(token, 12), payload => ((Payload)payload).MaterialId = 12, out _, out _));
        // A re-point restarts the retries but keeps the deadline.
        Assert.Equal((12, 1, 0, 25.0), (row.MaterialId, row.Supersedes, row.Ticks, row.Deadline));
        // A new token needs a second row, and the capacity of 1 refuses it.
        Assert.Equal(RejectedFull, table.Offer(Request(new object(), 13), null, out _, out _));
    }

    [Fact]
    public void EnsureIsBudgetedPerLossAndRecoveriesAreCapped()
    {
        var failing = new SentryLeaseReadiness(true);
        int creates = 0;
        for (int i = 0; i < 20; i++)
        {
            // The create delegate always returns false while counting its calls. Twenty calls
            // produce only MaxEnsureAttempts creates, so the remaining attempts are refused
            // without calling create.
            failing.TryEnsure(() => false, () => ++creates < 0, () => "no host");
        }
        Assert.Equal(SentryLeaseReadiness.MaxEnsureAttempts, creates);
        Assert.False(failing.CanQueueFlush);
        Assert.Equal("no host", failing.LastError);

        var throwing = new SentryLeaseReadiness(true);
        // The thrown exception is turned into the readiness's error text as type name and message,
        // instead of escaping TryEnsure.
        Assert.False(throwing.TryEnsure(() => false, () => throw new InvalidOperationException("boom"), () => string.Empty));
        Assert.Equal("InvalidOperationException: boom", throwing.LastError);

        var recovering = new SentryLeaseReadiness(true);
        bool alive = false;
        // The first create makes the runner alive. The loop then kills it MaxRunnerRecoveries
        // times, and each time it is created again.
        Assert.True(recovering.TryEnsure(() => alive, () => alive = true, () => string.Empty));
        for (int loss = 1; loss <= SentryLeaseReadiness.MaxRunnerRecoveries; loss++)
        {
            alive = false;
            Assert.True(recovering.TryEnsure(() => alive, () => alive = true, () => string.Empty));
        }
        alive = false;
        // One loss past the cap is refused even though create would succeed, and the error names
        // the cap.
        Assert.False(recovering.TryEnsure(() => alive, () => alive = true, () => string.Empty));
        Assert.Contains("recovery cap 8 reached", recovering.LastError);
    }

    [Fact]
    public void SelectLoadBindsTheLongestUsableOverload()
    {
        const string Options = "Skins.Textures.TextureOptions";
        LoadCandidate Candidate(bool isStatic, string name, bool returnsTexture, params string[] types) =>
            new LoadCandidate(isStatic, true, name, returnsTexture, types, 0);
        // By index: 0 is an instance method, 1 has the wrong name, 2 does not return a texture,
        // and 3 takes an int second, so none of them is usable. Indexes 4, 5 and 6 take one, three
        // and two parameters.
        LoadCandidate[] candidates =
        {
            Candidate(false, "Load", true, "System.String"),
            Candidate(true, "Unload", true, "System.String"),
            Candidate(true, "Load", false, "System.String"),
            Candidate(true, "Load", true, "System.String", "System.Int32"),
            Candidate(true, "Load", true, "System.String"),
            Candidate(true, "Load", true, "System.String", Options, "System.Boolean"),
            Candidate(true, "Load", true, "System.String", Options),
        };
        LoadSelection full = SentryMemberBinding.SelectLoad(Options, candidates);
        // Three candidates are usable, and index 5 wins with rank 3, which here equals its
        // parameter count.
        Assert.Equal((5, 3, 3, false), (full.Index, full.Rank, full.UsableCandidates, full.OptionsParameterMissing));
        // Without the options type only the single-path overload can bind.
        LoadSelection pathOnly = SentryMemberBinding.SelectLoad(null, candidates);
        Assert.Equal((4, 1, 1, true), (pathOnly.Index, pathOnly.Rank, pathOnly.UsableCandidates, pathOnly.OptionsParameterMissing));
        // With no candidates, SelectLoad binds nothing.
        Assert.False(SentryMemberBinding.SelectLoad(Options, Array.Empty<LoadCandidate>()).Bound);
    }

    [Fact]
    public void RecoveryEvictsOnceThenGivesUpAndTheKeySourceFollowsTheRequest()
    {
        // Across the Decide cases, a true first flag uses the decoded texture. A usable cache
        // entry, the third flag, is taken next. Otherwise the last count allows one eviction: 0
        // evicts and decodes, 1 gives up.
        Assert.Equal(SentryRecoveryAction.UseDecoded, SentryTextureRecovery.Decide(true, false, false, 5));
        Assert.Equal(SentryRecoveryAction.UseCacheEntry, SentryTextureRecovery.Decide(false, true, true, 5));
        Assert.Equal(SentryRecoveryAction.EvictAndDecode, SentryTextureRecovery.Decide(false, true, false, 0));
        Assert.Equal(SentryRecoveryAction.GiveUp, SentryTextureRecovery.Decide(false, true, false, 1));
        // Only the first flag changes the refusal in these two cases.
        Assert.False(SentryTextureRecovery.ShouldRefuseDecode(false, false, 1));
        Assert.True(SentryTextureRecovery.ShouldRefuseDecode(true, false, 1));

        // An empty key or a key equal to the raw path uses the raw path. A different key uses the
        // rooted path only when the flag allows it, and otherwise reports a mismatch.
        Assert.Equal(SentryKeySource.Raw, SentryTextureRecovery.ChooseKeySource("", "raw", false));
        Assert.Equal(SentryKeySource.Raw, SentryTextureRecovery.ChooseKeySource("key", "key", false));
        Assert.Equal(SentryKeySource.Rooted, SentryTextureRecovery.ChooseKeySource("key", "raw", true));
        Assert.Equal(SentryKeySource.Mismatch, SentryTextureRecovery.ChooseKeySource("key", "raw", false));
        // The rooted path is usable only with the flag set and an empty key.
        Assert.True(SentryTextureRecovery.RootedPathUsable(true, "", "rooted"));
        Assert.False(SentryTextureRecovery.RootedPathUsable(true, "key", "rooted"));
        Assert.False(SentryTextureRecovery.RootedPathUsable(false, "key", "key"));
    }

    /// <summary>
    /// A minimal row for the flush table tests. TextureId mirrors MaterialId, and the test moves it
    /// by writing MaterialId directly in the re-point callback.
    /// </summary>
    private sealed class Payload : ISentryQueuePayload
    {
        public Payload(int holderId, object token)
        {
            HolderId = holderId;
            Token = token;
        }

        public int MaterialId { get; set; }
        public int HolderId { get; }
        public object? Token { get; }
        public int TextureId => MaterialId;
        public string RendererName { get; set; } = string.Empty;
        public string GroupGuid { get; set; } = string.Empty;
        public string GroupFolder { get; set; } = string.Empty;
        public int Ticks { get; set; }
        public double NextTry { get; set; }
        public double Deadline { get; set; }
        public int Supersedes { get; set; }
        public bool Retired { get; set; }
    }
}
