/*
 * Makes the gravestone controller cast in the card selection sequence succeed only in Grimora's
 * save, so outside that save the cast yields null and the gravestone-specific path is skipped.
 */
using System.Reflection.Emit;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(CardSingleChoicesSequencer))]
internal static class CardSingleChoicesPatches
{
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(CardSingleChoicesSequencer.CardSelectionSequence), MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var replacement = CodeInstruction.CallClosure<Func<CardAnimationController, GravestoneCardAnimationController>>
        (
            instance => SaveManager.saveFile.IsGrimora ? instance as GravestoneCardAnimationController : null
        );

        for (int index = 0; index < code.Count; index++)
        {
            if (code[index].Is(OpCodes.Isinst, typeof(GravestoneCardAnimationController)))
            {
                // Each isinst becomes a call to the closure, which, like isinst, consumes one
                // value and pushes the cast result or null. Rewriting opcode and operand in place
                // keeps the instruction's labels.
                code[index].opcode = replacement.opcode;
                code[index].operand = replacement.operand;
            }
        }
        return code;
    }
}
