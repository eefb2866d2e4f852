/*
 * Entry point of a BepInEx IL2CPP plugin. Load stores the logger, writes the scope lines, applies
 * every Harmony patch in this assembly, initializes the texture library bridge, and replaces
 * Readiness with one built from the bridge result and the lease accessors. Afterwards, LeaseReady
 * and CanQueueFlush go through EnsureRunnerHost, so each query asks Readiness to check and, if
 * needed, start the frame lease runner. If patching or setup throws, Readiness is rebuilt with
 * false and the runner is marked failed with the exception.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using JalvaTor.SentrySkinCompat.Interop;
using JalvaTor.SentrySkinCompat.Pure;

namespace JalvaTor.SentrySkinCompat;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(SkinsGuid, SkinsMinimumVersion)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "jalvator.sentry-skin-compat";
    public const string SkinsGuid = "io.takina.gtfo.Skins";
    public const string SkinsMinimumVersion = "0.12.0";
    public const string Name = "Sentry Skin Compat";
    public const string Version = "1.2.13";

    /// <summary>
    /// Starts as a readiness built with false until Load swaps it; the private setter keeps every
    /// swap inside this class.
    /// </summary>
    internal static Pure.SentryLeaseReadiness Readiness { get; private set; } = new(false);

    /// <summary>
    /// Hands Readiness three delegates so it can test whether the runner is ready, start it, and
    /// fetch the runner's last error.
    /// </summary>
    internal static bool EnsureRunnerHost() =>
        Readiness.TryEnsure(
            () => FrameLeaseRunner.IsReady,
            FrameLeaseRunner.Ensure,
            () => FrameLeaseRunner.LastError);

    /// <summary>
    /// The &amp;&amp; short-circuits, so the runner is not started while the surface check fails.
    /// </summary>
    internal static bool LeaseReady => Readiness.SurfaceOk && EnsureRunnerHost();
    /// <summary>
    /// Only the runner matters here; SurfaceOk is not consulted.
    /// </summary>
    internal static bool CanQueueFlush => EnsureRunnerHost();
    /// <summary>
    /// Null until Load runs, so callers must tolerate a missing logger.
    /// </summary>
    internal static ManualLogSource? LogSource = null;
    internal static Harmony HarmonyInstance { get; } = new(Guid);

    public override void Load()
    {
        // Assigned first so code running during patching already has a logger.
        LogSource = Log;
        Log.LogInfo($"[SentrySkinCompat] {Name} {Version} loading (Skins {SkinsGuid} {SkinsMinimumVersion} pinned).");
        Log.LogInfo("[SentrySkinCompat] Root cause: Skins GearPatches.cs:31-35 returns on null PlayfabItemInstanceId, skipping AddComponent<ManagedGroupTarget>() (GearPatches.cs:69) for deployed sentries.");
        Log.LogInfo("[SentrySkinCompat] Apply path: SkinManager.ApplyGroupToRawTarget (Skins 0.12.0 public API) - Skins.dll is not modified.");
        Log.LogInfo("[SentrySkinCompat] Scope: only the four bundled sentry skin groups (jalvator.sentry-sgb3 / jalvator.sentry-meduza / jalvator.sentry-b5lfr / jalvator.sentry-rsg). Any other selection fails closed; Turret_Base_1 and material '1' are shared across all four turrets, so this is deliberately not a wildcard bridge.");
        Log.LogInfo("[SentrySkinCompat] Owner scope: one token per MeshRenderer (Turret_Base_1 and Turret_Verticle_1 both carry material '1'). Skins defers texture writes by owner identity, so a shared owner left the visible body on the vanilla atlas (black).");
        try
        {
            var asm = typeof(Plugin).Assembly;
            // Patches go in before the bridge is initialized, so they are installed even when the
            // bridge or accessors fail.
            HarmonyInstance.PatchAll(asm);
            var libOk = TextureLibraryBridge.TryInitialize(msg => Log.LogError(msg));
            // The surface counts as ready only when both the bridge and the accessors are
            // available.
            Readiness = new SentryLeaseReadiness(libOk && SkinsLeaseAccessors.IsAvailable);
            if (Readiness.SurfaceOk && EnsureRunnerHost())
            {
                Log.LogInfo($"[SentrySkinCompat] Harmony PatchAll invoked for {asm.GetName().Name} (GearPartHolder.OnAllPartsSpawned postfix priority -200 after {SkinsGuid}, plus GearPartHolder.OnDestroy ledger + lease cleanup; texture lease runner started).");
            }
            else
            {
                // Reports the bridge's reason when the bridge failed, otherwise the accessors'
                // reason.
                Log.LogError($"[SentrySkinCompat] Texture lease surface incomplete ({(libOk ? SkinsLeaseAccessors.FailureReason : TextureLibraryBridge.FailureReason)}; {Readiness.Describe()}); Harmony hooks stay installed but every apply is refused (fail-closed).");
            }
        }
        catch (Exception ex)
        {
            // Overwrites any readiness set earlier in the try, so a partial setup is not left
            // marked ready.
            Readiness = new SentryLeaseReadiness(false);
            Readiness.MarkRunnerFailed(ex.GetType().Name + ": " + ex.Message);
            Log.LogError("[SentrySkinCompat] Harmony PatchAll failed: " + ex);
        }
    }
}
