/*
 * Replaces the community patch's opponent-gem rendering method with a prefix that lights each gem
 * renderer on a disk card by whether its side owns that gem. Prepare finds the target and binds
 * the community helper that reports the opponent's gems into a delegate. The patch is applied only
 * when both exist and are static methods returning bool. The prefix always skips the patched
 * method and sets its bool result itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

[HarmonyPatch]
internal static class CommunityStatGemificationPatch
{
    private static Func<GemType, bool>? opponentHasGem;

    private static bool Prepare()
    {
        var target = TargetMethod();
        var opponentMethod = CommunityPatchCompatibility.FindMethod("Part3StatIcons", "OpponentHasGem", typeof(GemType));
        if (target is null || opponentMethod is not { IsStatic: true, ReturnType: var returnType } || returnType != typeof(bool)) return false;
        opponentHasGem = (Func<GemType, bool>)opponentMethod.CreateDelegate(typeof(Func<GemType, bool>));
        return true;
    }

    private static MethodInfo? TargetMethod()
    {
        var method = CommunityPatchCompatibility.FindMethod("Part3StatIcons", "RenderOpposingGemification", typeof(DiskRenderStatsLayer));
        if (method is not { IsStatic: true, ReturnType: var returnType } || returnType != typeof(bool)) return null;
        var field = AccessTools.Field(typeof(DiskRenderStatsLayer), nameof(DiskRenderStatsLayer.gemSquares));
        var item = AccessTools.PropertyGetter(typeof(List<GameObject>), "Item");
        var count = AccessTools.PropertyGetter(typeof(List<GameObject>), nameof(List<GameObject>.Count));
        var active = AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.activeInHierarchy));
        var legacy = PatchProcessor.GetOriginalInstructions(method);
        // The body is accepted only if it reads gemSquares[0].activeInHierarchy exactly once and
        // never reads a list Count. The range stops three short of the end so i + 3 stays in
        // bounds.
        var gemSquareChecks = Enumerable.Range(0, Math.Max(0, legacy.Count - 3)).Count(i => legacy[i].LoadsField(field) &&
            legacy[i + 1].opcode == OpCodes.Ldc_I4_0 && legacy[i + 2].Calls(item) && legacy[i + 3].Calls(active));
        return gemSquareChecks != 1 || legacy.Any(instruction => instruction.Calls(count)) ? null : method;
    }

    private static bool Prefix(DiskRenderStatsLayer __0, ref bool __result)
    {
        __result = false;
        var gemSquares = __0.gemSquares;
        if (gemSquares is null || gemSquares.Count == 0 || gemSquares[0] == null || __0.gemRenderers is null) return false;

        var card = ((RenderStatsLayer)__0).PlayableCard;
        // With no playable card the result is true; every other exit leaves it false.
        if (card == null) { __result = true; return false; }
        if (gemSquares[0].activeInHierarchy && GameFlowManager.IsCardBattle)
            for (var i = 0; i < __0.gemRenderers.Count; i++)
            {
                var renderer = __0.gemRenderers[i];
                if (renderer == null)
                    continue;

                // Renderers are matched to gems by index, so renderer 0 checks the first GemType
                // value, renderer 1 the second, and so on.
                var gem = (GemType)i;
                var owned = card.OpponentCard
                    ? opponentHasGem!(gem)
                    : ResourcesManager.Instance != null && ResourcesManager.Instance.HasGem(gem);
                // Reading the block first keeps any other properties already set on the renderer.
                renderer.GetPropertyBlock(__0.gemsPropertyBlock);
                __0.gemsPropertyBlock.SetColor("_EmissionColor", owned ? Color.white : Color.black);
                renderer.SetPropertyBlock(__0.gemsPropertyBlock);
            }
        return false;
    }
}
