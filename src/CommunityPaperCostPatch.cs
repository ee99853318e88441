/*
 * Redirects the single SetCostSprite call in CardDisplayer.DisplayInfo to DisplayPaperCost, which
 * chooses how the cost is drawn. With a canvas stats layer and a community cost reader it builds a
 * community cost sprite, and CommunityCanvasCostPatch skips CreateFullCostSprite in exactly those
 * cases. Outside Part 1, a 3D displayer on a main paper request gets FinalCostSprite with the
 * oversized decal; otherwise SetCostSprite itself runs. Community sprites are assigned through
 * CostSpriteOwner.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;

namespace DiskCardGame.Patches;

// Outside Part 1, the Paper displayer's cost is drawn with the community
// oversized cost decal; the community canvas cost path is handled first.
[HarmonyPatch(typeof(CardDisplayer), nameof(CardDisplayer.DisplayInfo))]
internal static class CommunityPaperCostPatch
{
    /// <summary>
    /// Resolved in Prepare, but only invoked when oversizedDecal is set, so a mismatched signature
    /// is never called.
    /// </summary>
    private static MethodInfo finalCostSprite;
    private static object oversizedDecal;

    /// <summary>
    /// False before any save is loaded and in Part 1, so the oversized decal is drawn only in the
    /// other acts.
    /// </summary>
    internal static bool AppliesInCurrentAct =>
        oversizedDecal != null && SaveManager.SaveFile is SaveFile save && !save.IsPart1;

    private static bool Prepare()
    {
        oversizedDecal = null;
        finalCostSprite = CommunityPatchCompatibility.FindMethod(
            "CardCostRender", "FinalCostSprite", null);
        var parameters = finalCostSprite?.GetParameters();
        // Only a FinalCostSprite taking a CardInfo, a PlayableCard, an enum with
        // OversizedCostDecal and an int, and returning a Sprite, is used. Otherwise the patch
        // applies only to draw the canvas cost, whose own builder the canvas patch skips.
        if (finalCostSprite?.ReturnType != typeof(Sprite) || parameters.Length != 4 ||
            parameters[0].ParameterType != typeof(CardInfo) ||
            parameters[1].ParameterType != typeof(PlayableCard) ||
            !parameters[2].ParameterType.IsEnum ||
            parameters[3].ParameterType != typeof(int) ||
            !System.Enum.IsDefined(parameters[2].ParameterType, "OversizedCostDecal"))
            return CommunityCanvasCostPatch.Prepare();
        oversizedDecal = System.Enum.Parse(parameters[2].ParameterType, "OversizedCostDecal");
        return true;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var setCost = AccessTools.Method(typeof(CardDisplayer), nameof(CardDisplayer.SetCostSprite));
        var call = code.FindIndex(item => item.Calls(setCost));
        // Exactly one call must exist; with none or several the spot to rewrite is ambiguous, so
        // the method is left unchanged.
        if (call < 0 || code.FindLastIndex(item => item.Calls(setCost)) != call)
        {
            Debug.LogWarning("3DRenderer: could not locate the Paper displayer's cost assignment.");
            return code;
        }

        var setCostCall = code[call];
        // Pushes DisplayInfo's first and second arguments after the displayer already on the
        // stack, and moves the call's labels onto the first new load so any branch to the call
        // still runs them.
        code.InsertRange(call,
        [
            new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(setCostCall),
            new CodeInstruction(OpCodes.Ldarg_2),
        ]);
        // Becomes a static call whose three stack values match DisplayPaperCost's displayer, info
        // and playableCard parameters.
        setCostCall.opcode = OpCodes.Call;
        setCostCall.operand = AccessTools.Method(typeof(CommunityPaperCostPatch),
            nameof(DisplayPaperCost));
        return code;
    }

    private static void DisplayPaperCost(CardDisplayer displayer, CardRenderInfo info,
        PlayableCard playableCard)
    {
        if (CommunityCanvasCostPatch.Applies(displayer, info))
        {
            Sprite sprite = null;
            if (!info.hiddenCost && CardRenderCameraPatches.GetMainRenderLayer(info, true) != null)
                sprite = CommunityCostSprite.Create(CommunityCostReader.Current, info.baseInfo,
                    playableCard, true, out _);
            CostSpriteOwner.Assign(displayer.costRenderer, sprite);
        }
        else if (displayer is CardDisplayer3D && displayer.costRenderer != null &&
            AppliesInCurrentAct && CardRenderCameraPatches.IsMainPaperRequest(info))
        {
            // Only reachable when Prepare accepted FinalCostSprite's signature, since
            // AppliesInCurrentAct needs the decal it set.
            var sprite = (Sprite)finalCostSprite.Invoke(null,
                [info.baseInfo, playableCard, oversizedDecal, 28]);
            CostSpriteOwner.Assign(displayer.costRenderer, sprite);
        }
        else
        {
            displayer.SetCostSprite();
        }
    }
}

[HarmonyPatch]
internal static class CommunityCanvasCostPatch
{
    internal static bool Prepare() => TargetMethod() != null && CommunityCostReader.Current != null;
    private static MethodInfo TargetMethod() => CommunityPatchCompatibility.FindMethod(
        "CardCostRender", "CreateFullCostSprite",
        [typeof(CardDisplayer), typeof(CardRenderInfo), typeof(PlayableCard)]);

    internal static bool Applies(CardDisplayer displayer, CardRenderInfo info) =>
        displayer is CardDisplayer3D && displayer.costRenderer != null &&
        CardRenderCameraPatches.GetMainRenderLayer(info, false) is CanvasRenderStatsLayer &&
        CommunityCostReader.Current != null;

    /// <summary>
    /// Skips CreateFullCostSprite exactly when DisplayPaperCost takes its canvas branch.
    /// </summary>
    private static bool Prefix(CardDisplayer __0, CardRenderInfo __1) => !Applies(__0, __1);
}
