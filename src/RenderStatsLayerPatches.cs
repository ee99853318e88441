/*
 * Before the disk, gravestone and canvas stats layers render a card, the prefix swaps the render
 * info for a shallow copy. Each layer then works on its own object, while any lists or other
 * references inside the copy stay shared.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(RenderStatsLayer))]
internal static class RenderStatsLayerPatches
{
    [HarmonyTargetMethods]
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(DiskRenderStatsLayer), nameof(DiskRenderStatsLayer.RenderCard));
        yield return AccessTools.Method(typeof(GravestoneRenderStatsLayer), nameof(GravestoneRenderStatsLayer.RenderCard));
        yield return AccessTools.Method(typeof(CanvasRenderStatsLayer), nameof(CanvasRenderStatsLayer.RenderCard));
    }

    [HarmonyPrefix]
    static void RenderCard(ref CardRenderInfo info)
    {
        info = (CardRenderInfo)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(info, null);
    }
}
