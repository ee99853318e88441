/*
 * Transpiles SelectableCardArray.CreateAndPlaceCard through
 * CardModelSelection.SelectAtInstantiation. The prefab instantiation is located by the instruction
 * that loads the selectableCardPrefab field, and the patched method is passed along.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DiskCardGame.Patches;

/// <summary>
/// Selects the card model around the existing selectable-card prefab instantiation.
/// </summary>
[HarmonyPatch(typeof(SelectableCardArray))]
internal static class SelectableCardArrayPatches
{
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(SelectableCardArray.CreateAndPlaceCard))]
    private static IEnumerable<CodeInstruction> CreateAndPlaceCard(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        // The field is resolved by name so that the predicate below can match the exact load
        // instruction.
        FieldInfo prefab = AccessTools.Field(
            typeof(SelectableCardArray), nameof(SelectableCardArray.selectableCardPrefab));
        return CardModelSelection.SelectAtInstantiation(
            instructions, item => item.LoadsField(prefab), false, 1, __originalMethod);
    }
}
