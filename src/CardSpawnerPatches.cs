/*
 * Transpiles CardSpawner.SpawnPlayableCard by handing its instructions to
 * CardModelSelection.SelectAtInstantiation, with a matcher for calls to either the regular or the
 * giant playable-card prefab getter.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(CardSpawner))]
internal static class CardSpawnerPatches
{
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(CardSpawner.SpawnPlayableCard))]
    private static IEnumerable<CodeInstruction> SpawnPlayableCard(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        var playable = AccessTools.PropertyGetter(typeof(CardSpawner), nameof(
            CardSpawner.PlayableCardPrefab));
        var giant = AccessTools.PropertyGetter(typeof(CardSpawner), nameof(CardSpawner.GiantPlayableCardPrefab));
        // Both getters share one matcher, so regular and giant cards go through the same
        // selection.
        return CardModelSelection.SelectAtInstantiation(instructions,
            x => x.Calls(playable) || x.Calls(giant),
            true, 2, __originalMethod);
    }
}
