/*
 * Rewrites up to three community-patch stat-icon methods, which take a Card, a CardDisplayer3D and
 * a CardRenderCamera by reference, so they use icons already bound to the card instead of
 * searching the hierarchy. A method is targeted only when its body has the exact instruction
 * layout FindLegacyLookup expects, and Prepare drops the whole patch when none match. The
 * transpiler checks that layout again, empties the camera method, and swaps the hierarchy lookup
 * in the other two for a direct accessor.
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
internal static class CommunityStatIconPatch
{
    private const string live = nameof(Card.UpdateLiveRenderedCard), displayer = nameof(CardDisplayer3D.UpdateCardDisplayer), camera = nameof(CardRenderCamera.UpdateCamera);

    private static bool Prepare() => TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var (name, type) in new[] { (live, typeof(Card)), (displayer, typeof(CardDisplayer3D)), (camera, typeof(CardRenderCamera)) })
        {
            var method = CommunityPatchCompatibility.FindMethod("Part3StatIcons", name, type.MakeByRefType());
            if (method?.IsStatic is not true || method.ReturnType != typeof(void) ||
                FindLegacyLookup(method, PatchProcessor.GetOriginalInstructions(method)) < 0) continue;
            yield return method;
        }
    }

    private static int FindLegacyLookup(MethodBase method, List<CodeInstruction> code)
    {
        var gameObject = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
        var lookup = AccessTools.DeclaredMethod(typeof(GameObject), nameof(GameObject.GetComponentInChildren), Type.EmptyTypes, new[] { typeof(CardStatIcons) });
        // Matches ldarg.0, ldind.ref, get_gameObject and GetComponentInChildren<CardStatIcons>()
        // on the by-ref argument. i runs from 2 to Count - 2, so both i - 2 and i + 1 are valid.
        var matches = Enumerable.Range(2, Math.Max(0, code.Count - 3)).Where(i =>
            code[i - 2].opcode == OpCodes.Ldarg_0 && code[i - 1].opcode == OpCodes.Ldind_Ref &&
            code[i].Calls(gameObject) && code[i + 1].Calls(lookup)).ToArray();
        if (matches.Length != 1) return -1;

        var saveFile = AccessTools.PropertyGetter(typeof(SaveManager), nameof(SaveManager.SaveFile));
        var isPart3 = AccessTools.PropertyGetter(typeof(SaveFile), nameof(SaveFile.IsPart3));
        var index = matches[0];
        // Each method must also have its lookup at a fixed index with the expected lead-in, such
        // as the save-file and Part 3 guard before it, or it is left alone.
        var expected = method.Name switch
        {
            live => index == 8 && code[0].Calls(saveFile) && (code[1].opcode == OpCodes.Brfalse || code[1].opcode == OpCodes.Brfalse_S) &&
                code[2].Calls(saveFile) && code[3].Calls(isPart3) && IsBranchTrue(code[4]) && code[5].opcode == OpCodes.Ret,
            displayer => index == 7 && code[2].opcode == OpCodes.Isinst && object.Equals(code[2].operand, typeof(DiskScreenCardDisplayer)),
            camera => index == 6 && code[0].Calls(saveFile) && code[1].Calls(isPart3) && IsBranchTrue(code[2]) && code[3].opcode == OpCodes.Ret,
            _ => false,
        };
        return expected ? index : -1;
    }

    private static bool IsBranchTrue(CodeInstruction instruction) => instruction.opcode == OpCodes.Brtrue || instruction.opcode == OpCodes.Brtrue_S;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var index = FindLegacyLookup(__originalMethod, code);
        if (index < 0) { Debug.LogWarning("3DRenderer: could not locate the Community Patch stat icon lookup."); return code; }
        if (__originalMethod.Name == camera) return new[] { new CodeInstruction(OpCodes.Ret) };

        MethodInfo replacement;
        if (__originalMethod.Name == live)
        {
            // With the lookup at index 8, instructions 0 to 5, the save-file and Part 3 guard,
            // become no-ops. The ldarg.0 and ldind.ref at 6 and 7 stay, so the card is still put
            // on the stack.
            for (var i = 0; i < index - 2; i++) { code[i].opcode = OpCodes.Nop; code[i].operand = null; }
            replacement = AccessTools.Method(typeof(CommunityStatIconPatch), nameof(GetBoundStatIcons));
        }
        else
        {
            replacement = AccessTools.PropertyGetter(typeof(CardDisplayer3D), nameof(CardDisplayer3D.StatIcons))!;
        }
        // The replacement takes the card from the stack and leaves a CardStatIcons or null in its
        // place, as the removed GetComponentInChildren call did, so the stack stays balanced.
        code[index].opcode = __originalMethod.Name == live ? OpCodes.Call : OpCodes.Callvirt;
        code[index].operand = replacement;
        code[index + 1].opcode = OpCodes.Nop;
        code[index + 1].operand = null;
        return code;
    }

    private static CardStatIcons? GetBoundStatIcons(Card card) =>
        card != null && card.StatsLayer is DiskRenderStatsLayer ? card.statIcons : null;
}
