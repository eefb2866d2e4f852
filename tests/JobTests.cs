using System.Linq;
using System.Text.RegularExpressions;
using Gear;
using HarmonyLib;
using JalvaTor.SentrySkinCompat.Interop;
using JalvaTor.SentrySkinCompat.Patches;
using JalvaTor.SentrySkinCompat.Pure;
using Skins.Textures;
using UnityEngine;
using Xunit;

namespace JalvaTor.SentrySkinCompat.Tests;

/// <summary>One test per job, through Plugin.Load, the patched GearPartHolder methods, the player
/// loop and the Skins replacement.</summary>
public sealed class JobTests
{
    private const string Rsg = "Autotek 51 RSG";

    /// <summary>
    /// xUnit builds a new instance for every test, so Load runs again before each one and must cope
    /// with already being loaded.
    /// </summary>
    public JobTests() => Host.Load();

    [Fact]
    public void LoadInstallsTheHooksAndStartsTheLeaseRunner()
    {
        foreach (string method in new[] { nameof(GearPartHolder.OnAllPartsSpawned), nameof(GearPartHolder.OnDestroy) })
        {
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(GearPartHolder), method));
            // Both hooks must be postfixes owned by Plugin.Guid, since that is the owner id the
            // destroy test later unpatches by.
            Assert.Contains(patches.Postfixes, patch => patch.owner == Plugin.Guid);
        }
        Assert.True(FrameLeaseRunner.IsReady);
        Assert.Contains("texture lease runner started", Host.Log);
        Assert.DoesNotContain("Texture lease surface incomplete", Host.Log);
    }

    [Fact]
    public void ASelectedSentryGetsItsGroupProvenLedgeredAndLeased()
    {
        int mark = Host.Mark;
        GearPartHolder holder = Host.Spawn(Rsg);
        // Only the lines logged by this spawn are checked, so holders spawned by earlier tests
        // cannot satisfy the assertions.
        string log = Host.Since(mark);
        Assert.Contains("selected=jalvator.sentry-rsg selection=Skins.SkinsConfig.Current.GearSelections[23] registered=True", log);
        Assert.Matches(@"APPLY gear=23 .* outcome=Proven .* ledgerPersisted=True lease=4 key\(s\)", log);
        Assert.Equal(new[] { "Turret_Base_1_rsg", "Turret_Verticle_1_rsg" }, Host.Meshes(holder));
        Assert.Equal(4, TextureLibrary.KeysHeldBy(holder).Count);
        // Skins' idle sweep drops the holds; the next frame's renewal takes them back.
        Host.Frames(3);
        // ReleaseOwner stands in for the sweep and drops all four holds at once, so the count of 4
        // after a single frame can only come from the renewal.
        TextureLibrary.ReleaseOwner(holder);
        Host.Frames(1);
        Assert.Equal(4, TextureLibrary.KeysHeldBy(holder).Count);
    }

    [Fact]
    public void DeferredTextureWritesSettleIntoTheMaterialWithinTheFrames()
    {
        // Unloading the rsg textures forces this spawn to decode instead of reading the cache,
        // which is why eight writes are pending rather than zero.
        Host.Unload("rsg");
        int mark = Host.Mark;
        GearPartHolder holder = Host.Spawn(Rsg);
        Assert.Contains("texPending=8", Host.Since(mark));
        Host.Frames(60);
        string log = Host.Since(mark);
        // Two settled lines are expected, matching the eight pending writes as two writes of four
        // slots each. The space after the instance id stops a longer id that starts with the same
        // digits from matching.
        Assert.Equal(2, Regex.Count(log, @"settled \(Written: 4/4 [^\n]*holder instance " + holder.GetInstanceID() + " "));
        // Logged once per path a session, so the whole log is read: an rsg texture always decodes.
        Assert.DoesNotContain("decode FAILED for '" + Host.TexturePath("rsg", "_MainTex"), Host.Log);
        foreach (string slot in SentryHost.Slots)
        {
            Assert.All(Host.Textures(holder, slot), name => Assert.Equal("rsg" + slot, name));
        }
    }

    [Fact]
    public void ARespawnWithTheGroupInPlaceIsSkippedAndADecodedTextureIsWrittenFromTheCache()
    {
        GearPartHolder first = Host.Spawn(Rsg);
        Host.Frames(60);
        int mark = Host.Mark;
        // Calling the hook again on a holder that is already skinned must be refused by the
        // already-applied check rather than applied a second time.
        first.OnAllPartsSpawned();
        Assert.Matches("instance=" + first.GetInstanceID() + " .* decision=SkipAlreadyApplied", Host.Since(mark));
        GearPartHolder second = Host.Spawn(Rsg);
        // The first holder's 60 frames filled the cache, so the second holder has nothing pending
        // and all eight writes are rewrites from cached textures.
        Assert.Contains("texPending=0 texBind=ok=0 rewrite=8 queued=0", Host.Since(mark));
        Assert.All(Host.Textures(second, "_MainTex"), name => Assert.Equal("rsg_MainTex", name));
    }

    [Fact]
    public void SkipsLeaveTheHolderAsTheGameBuiltIt()
    {
        int mark = Host.Mark;
        GearPartHolder notSentry = Host.Spawn("Shotgun");
        GearPartHolder unselected = Host.Spawn("Mechatronic SGB3");
        GearPartHolder mismatched = Host.Spawn("RAD Labs Meduza");
        // The extra child carries a MeshRenderer but no MeshFilter and shares the material of a
        // real part. The guard must skip only that renderer while the two real parts are still
        // swapped, as the null at the end of the expected meshes shows.
        GearPartHolder guarded = Host.Spawn(Rsg, holder =>
        {
            var bare = new GameObject("Muzzle");
            bare.transform.SetParent(holder.transform);
            bare.AddComponent<MeshRenderer>().sharedMaterial = holder.GetComponentsInChildren<MeshRenderer>().First().sharedMaterial;
        });
        string log = Host.Since(mark);
        Assert.DoesNotContain("Shotgun", log);
        Assert.Contains("SKIP SkipSelectionMissing gear=24 holder='GearPartHolder_Mechatronic SGB3(Clone)' instance="
            + unselected.GetInstanceID() + " selection=Skins.SkinsConfig.Current.GearSelections[24]=<unset>", log);
        Assert.Contains("SKIP SkipSelectionMismatch gear=6", log);
        Assert.Contains("SKIP renderer guard (no MeshFilter) on 'Muzzle'", log);
        foreach (GearPartHolder holder in new[] { notSentry, unselected, mismatched })
        {
            // The non-sentry, unselected and mismatched holders must keep exactly the stock parts.
            Assert.Equal(SentryHost.Parts, Host.Meshes(holder));
        }
        Assert.Equal(new[] { "Turret_Base_1_rsg", "Turret_Verticle_1_rsg", null }, Host.Meshes(guarded));
    }

    [Fact]
    public void DestroyReleasesTheHoldersLeaseAndRendererOwners()
    {
        // The first spawn and its 60 frames warm the cache, so the second holder's lease is
        // already in place after three frames.
        Host.Spawn(Rsg);
        Host.Frames(60);
        GearPartHolder holder = Host.Spawn(Rsg);
        Host.Frames(3);
        Assert.Equal(4, TextureLibrary.KeysHeldBy(holder).Count);
        int mark = Host.Mark;
        Object.Destroy(holder.gameObject);
        Assert.Contains("released 2/2 renderer owner(s) of holder instance " + holder.GetInstanceID(), Host.Since(mark));
        Assert.Empty(TextureLibrary.KeysHeldBy(holder));
        // A game build whose GearPartHolder declares no OnDestroy gets no hook: the next frame
        // drops the destroyed holder instead of leasing its keys again.
        GearPartHolder unhooked = Host.Spawn(Rsg);
        var harmony = new Harmony(Plugin.Guid);
        // Harmony patches are process-wide, so the finally block patches the hook again to keep it
        // for the tests that run afterwards.
        harmony.Unpatch(AccessTools.Method(typeof(GearPartHolder), nameof(GearPartHolder.OnDestroy)), HarmonyPatchType.Postfix, Plugin.Guid);
        try
        {
            Object.Destroy(unhooked.gameObject);
        }
        finally
        {
            harmony.CreateClassProcessor(typeof(GearPartHolderOnDestroyPatch)).Patch();
        }
        Host.Frames(1);
        Assert.Empty(TextureLibrary.KeysHeldBy(unhooked));
    }

    [Fact]
    public void AMissingTextureFileTimesOutAndItsSlotKeepsTheStockTexture()
    {
        int mark = Host.Mark;
        GearPartHolder holder = Host.Spawn("Mechatronic B5 LFR");
        // This runs enough frames for the write with a missing file to reach its deadline, which
        // the TimedOut assertion depends on.
        Host.Frames(21 * 60);
        Assert.Matches(@"settled \(TimedOut: 3/4 slot\(s\) filled[^\n]*unfilled=\[_MainTex\]\) for holder instance " + holder.GetInstanceID() + " ",
            Host.Since(mark));
        Assert.All(Host.Textures(holder, "_MainTex"), name => Assert.Equal("stock_MainTex", name));
        // The missing file affects only its own slot: the other three slots still take the b5lfr
        // textures.
        Assert.All(Host.Textures(holder, "_BumpMap"), name => Assert.Equal("b5lfr_BumpMap", name));
    }

    [Fact]
    public void ACachedTextureDestroyedBehindOurBackIsEvictedDecodedAgainAndPinnedAgain()
    {
        Host.Spawn(Rsg);
        Host.Frames(60);
        Assert.True(TextureLibrary.TryGetCached(Host.KeyOf("rsg", "_MainTex"), out Texture2D swept));
        // The texture is destroyed behind the cache's back, so the cache entry still exists but
        // its object is dead.
        Object.Destroy(swept);
        int mark = Host.Mark;
        // The recovery counters are shared across tests, so they are read first and the assertion
        // below compares each against its earlier value plus one.
        int evicted = SentryFlushQueue.RecoveryCounters.Evicted;
        int pinnedBack = SentryFlushQueue.RecoveryCounters.Count(SentryPinRecovery.Reacquired);
        GearPartHolder holder = Host.Spawn(Rsg);
        Host.Frames(60);
        string log = Host.Since(mark);
        Assert.Contains("group pin for 'jalvator.sentry-rsg' no longer holds", log);
        Assert.Contains("pinned 6 asset(s) of 'jalvator.sentry-rsg'", log);
        Assert.Contains("texture decode recovered for '" + Host.TexturePath("rsg", "_MainTex") + "'", log);
        Assert.Equal((evicted + 1, pinnedBack + 1),
            (SentryFlushQueue.RecoveryCounters.Evicted, SentryFlushQueue.RecoveryCounters.Count(SentryPinRecovery.Reacquired)));
        Assert.True(TextureLibrary.TryGetCached(Host.KeyOf("rsg", "_MainTex"), out Texture2D decoded) && decoded != null);
        // Every renderer must point at the newly decoded texture and not at the destroyed one.
        Assert.All(Host.Renderers(holder), renderer => Assert.Same(decoded, renderer.sharedMaterial!.GetTexture("_MainTex")));
    }
}
