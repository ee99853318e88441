/*
 * Prefix on a predicate inside BuildTotemSequencer's totem choice generation. An ability whose
 * info AbilitiesUtil cannot find gets true without the original body running. Registered abilities
 * run the original.
 */
using System;
using HarmonyLib;

namespace DiskCardGame.Patches;

/// <summary>
/// Keeps totem generation meaningful independently of the renderer overrides.
/// </summary>
[HarmonyPatch]
internal static class BuildTotemSequencerPatches
{
    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase TargetMethod()
    {
        Type closure = AccessTools.Inner(typeof(BuildTotemSequencer), "<>c");
        return AccessTools.Method(closure, "<GenerateTotemChoices>b__26_0");
    }

    [HarmonyPrefix]
    private static bool SkipUnregisteredAbility(Ability x, ref bool __result)
    {
        if (AbilitiesUtil.GetInfo(x) != null)
        {
            return true;
        }
        // Returning false skips the original, so this __result becomes the answer.
        __result = true;
        return false;
    }
}
