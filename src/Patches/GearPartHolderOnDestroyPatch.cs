/*
 * Tells SentrySkinApplier.ForgetHolder to drop a destroyed Gear.GearPartHolder from its
 * bookkeeping, as a Harmony postfix on OnDestroy; any exception goes to ReportInternalError.
 */
using System;
using System.Reflection;
using JalvaTor.SentrySkinCompat.Interop;
using HarmonyLib;

namespace JalvaTor.SentrySkinCompat.Patches
{
    [HarmonyPatch(typeof(Gear.GearPartHolder), nameof(Gear.GearPartHolder.OnDestroy))]
    internal static class GearPartHolderOnDestroyPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            MethodInfo? method = AccessTools.Method(typeof(Gear.GearPartHolder), nameof(Gear.GearPartHolder.OnDestroy));
            // AccessTools.Method can resolve an OnDestroy inherited from a base type. The patch is
            // applied only when GearPartHolder declares the method itself, so an inherited method
            // that other types share is left unpatched.
            bool declaredHere = method is not null && method.DeclaringType == typeof(Gear.GearPartHolder);
            // The log line records the type the method was found on, so it shows why cleanup was
            // disabled.
            Plugin.LogSource?.LogInfo("[SentrySkinCompat] Prepare: Gear.GearPartHolder.OnDestroy found=" + (method is not null) +
                " declaredType=" + (method?.DeclaringType?.FullName ?? "<none>") +
                " declaredOnGearPartHolder=" + declaredHere +
                " (ledger lifecycle cleanup " + (declaredHere ? "enabled" : "disabled") + ").");
            return declaredHere;
        }

        [HarmonyPostfix]
        private static void Postfix(Gear.GearPartHolder __instance)
        {
            try
            {
                SentrySkinApplier.ForgetHolder(__instance);
            }
            catch (Exception ex)
            {
                SentrySkinApplier.ReportInternalError(ex);
            }
        }
    }
}
