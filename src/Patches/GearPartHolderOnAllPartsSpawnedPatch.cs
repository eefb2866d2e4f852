/*
 * Hands each Gear.GearPartHolder to SentrySkinApplier.TryApply once all its parts have spawned, as
 * a Harmony postfix. HarmonyAfter on Plugin.SkinsGuid and priority -200 make it run after that
 * plugin's patches and late among postfixes. Prepare skips the patch when the target method cannot
 * be resolved.
 */
using System;
using JalvaTor.SentrySkinCompat.Interop;
using HarmonyLib;

namespace JalvaTor.SentrySkinCompat.Patches
{
    [HarmonyPatch(typeof(Gear.GearPartHolder), nameof(Gear.GearPartHolder.OnAllPartsSpawned))]
    [HarmonyAfter(Plugin.SkinsGuid)]
    internal static class GearPartHolderOnAllPartsSpawnedPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            bool found = AccessTools.Method(typeof(Gear.GearPartHolder), nameof(Gear.GearPartHolder.OnAllPartsSpawned)) is not null;
            Plugin.LogSource.LogInfo("[SentrySkinCompat] Prepare: Gear.GearPartHolder.OnAllPartsSpawned found=" + found +
                " (interop: BepInEx/interop/Modules-ASM.dll).");
            return found;
        }

        [HarmonyPostfix]
        [HarmonyPriority(-200)]
        private static void Postfix(Gear.GearPartHolder __instance)
        {
            // Exceptions go to ReportInternalError so they do not escape into the game's spawn
            // path.
            try
            {
                SentrySkinApplier.TryApply(__instance);
            }
            catch (Exception ex)
            {
                SentrySkinApplier.ReportInternalError(ex);
            }
        }
    }
}
