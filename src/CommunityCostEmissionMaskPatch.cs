/*
 * Guards AddCostEmissionMaskOnAwake and UpdateCostEmissionMask of Part1CostEmissionMaskRender with
 * a prefix that skips them unless a save file is loaded and the displayer has both a cost renderer
 * and an emissive portrait renderer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace DiskCardGame.Patches;

[HarmonyPatch]
internal static class CommunityCostEmissionMaskPatch
{
    /// <summary>
    /// Each method is optional; when neither exists the patch is not applied.
    /// </summary>
    private static bool Prepare() => TargetMethods().Any();
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "AddCostEmissionMaskOnAwake", "UpdateCostEmissionMask" })
        {
            var method = CommunityPatchCompatibility.FindMethod(
                "Part1CostEmissionMaskRender", name, new[] { typeof(CardDisplayer3D) });
            if (method != null) yield return method;
        }
    }
    private static bool Prefix(CardDisplayer3D __0) =>
        SaveManager.SaveFile != null && __0.costRenderer != null && __0.emissivePortraitRenderer != null;
}
