/*
 * Harmony patches on the board manager and related coroutines keep Wizard portrait objects bound
 * to the portrait slot that matches each card's board slot. AssignCardToSlot is rewritten so that
 * setting a slot's card goes through SetDestinationCard, which stores a SlotAssignment in a new
 * local. SyncCommittedPortrait later reads that local, just before resolveTriggers is used.
 * Clockwise moves and strafe swaps are wrapped in FollowTemporaryMoves, which counts the affected
 * cards in temporaryMoveCounts while the original coroutine runs. Those shared counts decide
 * whether a portrait spawns at once, or whether a displaced portrait is suspended rather than
 * released. Cleanup releases every portrait, and two rotation transpilers keep opponent Gravestone
 * cards turned the right way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

/// <summary>
/// Board-wide patches that keep Wizard portraits in step with card movement.
/// </summary>
[HarmonyPatch(typeof(BoardManager))]
internal static class BoardManagerPatches
{
    /// <summary>
    /// Releases every portrait and hides the portrait slots once the board
    /// has cleaned up.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BoardManager3D), nameof(BoardManager3D.CleanUp))]
    private static IEnumerator CleanUp(IEnumerator original,
                                       BoardManager3D __instance)
    {
        // Yielding the original enumerator lets the board's own cleanup finish before any portrait
        // is torn down.
        yield return original;
        WizardPortraitSlotManager portraits =
            Singleton<WizardPortraitSlotManager>.Instance;
        // With no portrait manager there are no portrait slots to reset.
        if (portraits == null)
        {
            yield break;
        }

        // Player and opponent slots are treated alike: each loses its portrait, and its stats,
        // queue and glow children are hidden.
        foreach (WizardBattlePortraitSlot slot in portraits.playerSlots
                     .Concat(portraits.opponentSlots))
        {
            WizardBattlePortraitSlotPatches.ReleasePortrait(slot);
            slot.statsPanelParent.gameObject.SetActive(false);
            slot.queueCardParent.gameObject.SetActive(false);
            slot.glowSlotParent.gameObject.SetActive(false);
        }
        portraits.SetSlotsShown(false, false);
    }

    // Turns Gravestone opponent cards to face their opposing slot.
    [HarmonyTranspiler]
    [HarmonyPatch("AssignCardToSlot",
                  MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> AssignCardRotation(
            IEnumerable<CodeInstruction> instructions)
    {
        // Every call to the Transform.rotation getter in the AssignCardToSlot enumerator is
        // swapped for the static GetCardSlotRotation. The Transform the getter was called on is
        // already on the stack, so it becomes the argument and the stack stays balanced.
        return Transpilers.MethodReplacer(instructions,
            AccessTools.PropertyGetter(typeof(Transform),
                nameof(Transform.rotation)),
            AccessTools.Method(typeof(BoardManagerPatches),
                nameof(GetCardSlotRotation)));
    }

    /// <summary>
    /// For an opponent Gravestone card whose up vector points away from the first child of the
    /// opposing slot, a 180° turn about local Z is appended. For example, up (0,1,0) against
    /// (0,-1,0) gives a dot product of -1, so the card is flipped. Every other case returns the
    /// rotation unchanged.
    /// </summary>
    private static Quaternion GetCardSlotRotation(Transform target)
    {
        Quaternion rotation = target.rotation;
        CardSlot slot = target.GetComponentInParent<CardSlot>();
        if (slot != null && !slot.IsPlayerSlot && slot.Card != null &&
            slot.Card.Anim is GravestoneCardAnimationController &&
            slot.opposingSlot != null &&
            Vector3.Dot(target.up, slot.opposingSlot.transform.GetChild(0).up)
                < 0)
        {
            rotation *= Quaternion.Euler(0f, 0f, 180f);
        }
        return rotation;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(FishHookGrab), nameof(FishHookGrab.PullHook),
                  MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> PullHookRotation(
            IEnumerable<CodeInstruction> instructions)
    {
        // Same technique for PullHook: each eulerAngles setter call passes its Transform and value
        // from the stack to SetHookedCardRotation.
        return Transpilers.MethodReplacer(instructions,
            AccessTools.PropertySetter(typeof(Transform),
                nameof(Transform.eulerAngles)),
            AccessTools.Method(typeof(BoardManagerPatches),
                nameof(SetHookedCardRotation)));
    }

    /// <summary>
    /// The angles are skipped only for a Transform carrying a PlayableCard with a Gravestone
    /// controller. With no PlayableCard, the null-conditional yields null, which is not Gravestone,
    /// so the angles apply.
    /// </summary>
    private static void SetHookedCardRotation(Transform target, Vector3 angles)
    {
        if (target.GetComponent<PlayableCard>()?.Anim is
                not GravestoneCardAnimationController)
        {
            target.eulerAngles = angles;
        }
    }

    /// <summary>
    /// Moves a portrait with its committed slot assignment and displacement
    /// chain, targeting the destination slot's model contact.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch("AssignCardToSlot", MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> SyncPortraitAtSlotAssignment(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator,
        MethodBase __originalMethod)
    {
        List<CodeInstruction> code = instructions.ToList();
        // These fields belong to the enumerator state type. AccessTools.Field returns null when
        // one is absent, and the check below treats that as no match.
        FieldInfo slot = AccessTools.Field(__originalMethod.DeclaringType!,
                                           "slot");
        FieldInfo transitionDuration = AccessTools.Field(
            __originalMethod.DeclaringType!, "transitionDuration");
        FieldInfo resolveTriggers = AccessTools.Field(
            __originalMethod.DeclaringType!, "resolveTriggers");
        MethodInfo setCard =
            AccessTools.PropertySetter(typeof(CardSlot), nameof(CardSlot.Card));
        MethodInfo setSlot =
            AccessTools.PropertySetter(typeof(PlayableCard),
                                       nameof(PlayableCard.Slot));

        // Roslyn gives this family-agnostic shape to slot.set_Card,
        // this.newCardSlot = this.slot, and card.set_Slot. Use only
        // structural probes; display names carry no semantic identity.
        int[] assignments = Enumerable.Range(3,
                Math.Max(0, code.Count - 8))
            .Where(i => slot != null &&
                        code[i].Calls(setCard) &&
                        code[i - 3].LoadsField(slot) &&
                        code[i - 2].opcode == code[i + 1].opcode &&
                        Equals(code[i - 2].operand, code[i + 1].operand) &&
                        code[i - 1].opcode == OpCodes.Ldfld &&
                        Equals(code[i - 1].operand, code[i + 2].operand) &&
                        code[i + 3].opcode == OpCodes.Ldarg_0 &&
                        code[i + 4].LoadsField(slot) &&
                        code[i + 5].Calls(setSlot))
            .ToArray();
        // Each hit is a load of this.resolveTriggers. The ldarg.0 at i-1 is where the sync call is
        // later inserted, so it runs before the whole field load.
        int[] resolves = Enumerable.Range(1, Math.Max(0, code.Count - 1))
            .Where(i => resolveTriggers != null &&
                        code[i].LoadsField(resolveTriggers) &&
                        code[i - 1].opcode == OpCodes.Ldarg_0)
            .ToArray();
        // Patching needs the expected field types and exactly one assignment sequence. That
        // sequence runs from i-3 to i+5, and Range(3, Count-8) keeps i+5 inside the list. It also
        // needs exactly one resolveTriggers read, placed after that sequence. Anything else leaves
        // the method unchanged and logs a warning.
        if (slot?.FieldType != typeof(CardSlot) ||
            transitionDuration?.FieldType != typeof(float) ||
            resolveTriggers?.FieldType != typeof(bool) ||
            assignments.Length != 1 ||
            resolves.Length != 1 ||
            resolves[0] <= assignments[0] + 5)
        {
            Debug.LogWarning("3DRenderer: could not locate the paired slot " +
                "assignments for Wizard portraits.");
            return code;
        }

        int assignment = assignments[0];
        // Points at the ldarg.0 that precedes the resolveTriggers load.
        int resolve = resolves[0] - 1;
        // Carries the SlotAssignment from the rewritten card assignment to the resolve point.
        LocalBuilder context = generator.DeclareLocal(
            typeof(SlotAssignment));
        // The later index is patched first, so the earlier assignment index stays valid. Labels
        // move onto the first inserted instruction, so branches that jumped to the resolve step
        // also run the sync.
        code.InsertRange(resolve, new[]
        {
            new CodeInstruction(OpCodes.Ldloc, context)
                .MoveLabelsFrom(code[resolve]),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, transitionDuration),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, resolveTriggers),
            CodeInstruction.Call(typeof(BoardManagerPatches),
                nameof(SyncCommittedPortrait))
        });
        // The set_Card call already has slot and card on the stack, which are the same arguments
        // SetDestinationCard takes. Its returned SlotAssignment is stored immediately, so the
        // stack matches the original void call.
        code[assignment].opcode = OpCodes.Call;
        code[assignment].operand = AccessTools.Method(typeof(BoardManagerPatches),
            nameof(SetDestinationCard));
        code.Insert(assignment + 1, new CodeInstruction(OpCodes.Stloc, context));
        return code;
    }

    /// <summary>
    /// The card's slot and the slot's occupant are read before the assignment. In the matched
    /// sequence card.Slot is set only afterwards, so Previous is still the old slot and Displaced
    /// the old occupant.
    /// </summary>
    private static SlotAssignment SetDestinationCard(CardSlot slot,
                                                     PlayableCard card)
    {
        var assignment = new SlotAssignment(card, slot, card.Slot, slot.Card);
        slot.Card = card;
        return assignment;
    }

    /// <summary>
    /// Syncs only if the assignment still holds at resolve time: the card is alive and is linked
    /// both ways with the slot. It spawns immediately when the card came from another slot, was
    /// placed without triggers, or is mid temporary move. A fresh play with resolveTriggers true
    /// gives false.
    /// </summary>
    private static void SyncCommittedPortrait(SlotAssignment assignment,
                                              float transitionDuration,
                                              bool resolveTriggers)
    {
        PlayableCard card = assignment.Card;
        CardSlot slot = assignment.Slot;
        WizardPortraitSlotManager portraits =
            Singleton<WizardPortraitSlotManager>.Instance;
        if (portraits != null && card != null && slot != null && !card.Dead &&
            card.Slot == slot && slot.Card == card)
        {
            WizardBattlePortraitSlot destination =
                portraits.GetPortraitSlotForCardSlot(slot);
            bool spawnImmediately = assignment.Previous != slot &&
                (assignment.Previous != null || !resolveTriggers ||
                 temporaryMoveCounts.ContainsKey(card));
            SynchronizeAssignedPortrait(destination, card, assignment.Displaced,
                transitionDuration, spawnImmediately);
        }
    }

    private static void SynchronizeAssignedPortrait(
        WizardBattlePortraitSlot destination,
        PlayableCard card,
        PlayableCard displacedCard,
        float transitionDuration,
        bool spawnImmediately)
    {
        var wizardAnim = card.Anim as WizardCardAnimationController;
        WizardBattle3DPortrait portrait =
            wizardAnim != null ? wizardAnim.WizardPortrait : null;
        WizardBattlePortraitSlot existingSlot = portrait == null ? null :
            portrait.GetComponentInParent<WizardBattlePortraitSlot>();

        // With no portrait slot for the destination, the card's portrait is released from the slot
        // that holds it, or destroyed if no slot does.
        if (destination == null)
        {
            if (existingSlot != null && existingSlot.WizardPortrait == portrait)
            {
                WizardBattlePortraitSlotPatches.ReleasePortrait(existingSlot);
            }
            else if (portrait != null)
            {
                WizardBattlePortraitSlotPatches.DestroyPortrait(portrait);
            }
            return;
        }

        // Another portrait occupies the destination and is cleared. If it belongs to a displaced
        // card in a temporary move, it is only suspended, so the object survives for when that
        // card is assigned its new slot.
        if (destination.WizardPortrait != portrait)
        {
            if (displacedCard != null &&
                temporaryMoveCounts.ContainsKey(displacedCard))
            {
                var displacedAnim =
                    displacedCard.Anim as WizardCardAnimationController;
                if (displacedAnim is not null &&
                    displacedAnim.WizardPortrait != null &&
                    destination.WizardPortrait == displacedAnim.WizardPortrait)
                {
                    // A strafe must swap two independent slot relationships:
                    // temporarily place the display model in one old slot
                    // while the other displaced card claims the old slot.
                    SuspendPortrait(destination);
                }
                else
                {
                    WizardBattlePortraitSlotPatches.ReleasePortrait(destination);
                }
            }
            else
            {
                WizardBattlePortraitSlotPatches.ReleasePortrait(destination);
            }
        }

        // A card without a portrait gets one only when spawnImmediately is set and it is a Wizard
        // card. Otherwise the destination is left cleared.
        if (portrait == null)
        {
            if (spawnImmediately && wizardAnim != null)
            {
                WizardBattlePortraitSlotPatches.SpawnPortraitImmediately(
                    destination, card, card.Info);
                WizardBattlePortraitSlotPatches.ShowStatsPanelForCurrentCard(
                    destination);
            }
            return;
        }

        // Already bound and parented here, so nothing needs to move.
        if (destination.WizardPortrait == portrait &&
            portrait.transform.parent == destination.transform)
        {
            return;
        }

        // The old portrait slot stops referencing the portrait before it is bound to the new one.
        if (existingSlot != null && existingSlot != destination &&
            existingSlot.WizardPortrait == portrait)
        {
            WizardBattlePortraitSlotPatches.UnbindPortrait(existingSlot);
        }
        destination.WizardPortrait = portrait;
        Transform portraitTransform = portrait.transform;
        // The local values are read before reparenting. Scale is restored right after SetParent.
        // The rotation tween targets destination rotation times the old local rotation, which
        // reproduces the previous local orientation under the new parent.
        Quaternion localRotation = portraitTransform.localRotation;
        Vector3 localScale = portraitTransform.localScale;

        portraitTransform.SetParent(destination.transform);
        portraitTransform.localScale = localScale;
        portrait.gameObject.SetActive(true);
        // Slides to the slot origin over transitionDuration after a 0.05-second delay.
        Pixelplacement.Tween.LocalPosition(
            portraitTransform, Vector3.zero, transitionDuration, 0.05f,
            Pixelplacement.Tween.EaseOut);
        Pixelplacement.Tween.Rotation(
            portraitTransform,
            destination.transform.rotation * localRotation,
            transitionDuration, 0f, Pixelplacement.Tween.EaseOut);
        // A portrait whose animator object is inactive, for example one that was suspended,
        // replays its spawn animation at once.
        if (portrait.anim != null && !portrait.anim.gameObject.activeSelf)
        {
            portrait.PlaySpawnAnimation(immediateSpawn: true);
        }
        WizardBattlePortraitSlotPatches.ShowStatsPanelForCurrentCard(
            destination);
    }

    /// <summary>
    /// Releases portraits for cards that the clockwise rotation has
    /// detached from their old slots, then binds those same displays to the
    /// committed destination slots.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("MoveAllCardsClockwise")]
    private static IEnumerator MoveAllCardsClockwise(IEnumerator original,
                                                     BoardManager __instance)
    {
        // Without a portrait manager the original runs untouched.
        if (Singleton<WizardPortraitSlotManager>.Instance == null)
        {
            yield return original;
            yield break;
        }

        // Snapshot of each slot's card before the original has run a single step.
        PlayableCard[] cards = __instance.AllSlots
            .Select(slot => slot.Card).ToArray();
        // The first MoveNext runs the original to its first yield, and by then the slots may be
        // emptied. If the original yields nothing, no move is tracked. The using block disposes
        // the original afterwards.
        using (original as IDisposable)
        {
            if (original.MoveNext())
            {
                yield return FollowTemporaryMoves(original, cards,
                                                  slotsCleared: true);
            }
        }
    }

    /// <summary>
    /// Keeps the Wizard portrait of the card displaced by a strafe swap
    /// with that card while the swap runs.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StrafeSwap), "DoStrafe")]
    private static IEnumerator PreserveSwapPortrait(IEnumerator original,
        StrafeSwap __instance, CardSlot toLeft, CardSlot toRight)
    {
        if (Singleton<WizardPortraitSlotManager>.Instance == null)
        {
            yield return original;
            yield break;
        }

        using (original as IDisposable)
        {
            if (original.MoveNext())
            {
                // Direction picks the neighbour slot whose card is read after the first step as
                // the one being displaced.
                CardSlot target = __instance.movingLeft ? toLeft : toRight;
                PlayableCard displaced = target != null ? target.Card : null;
                yield return FollowTemporaryMoves(original,
                                                  new[] { displaced });
            }
        }
    }

    /// <summary>
    /// Each distinct Wizard card gets its count raised and its portrait recorded. Counts let nested
    /// moves of the same card overlap. Because the work sits in try/finally, disposing this
    /// enumerator early still runs the cleanup.
    /// </summary>
    private static IEnumerator FollowTemporaryMoves(IEnumerator original,
        IEnumerable<PlayableCard> cards, bool slotsCleared = false)
    {
        var moves = new List<(PlayableCard, WizardBattle3DPortrait)>();
        try
        {
            foreach (PlayableCard card in cards.Distinct())
            {
                if (card == null)
                {
                    continue;
                }
                var anim = card.Anim as WizardCardAnimationController;
                if (anim is null)
                {
                    continue;
                }
                temporaryMoveCounts.TryGetValue(card, out int count);
                temporaryMoveCounts[card] = count + 1;
                moves.Add((card, anim.WizardPortrait));
            }

            // Only portraits still bound to a slot whose board slot has become empty are
            // suspended.
            if (slotsCleared)
            {
                foreach ((PlayableCard _, WizardBattle3DPortrait portrait) in
                         moves)
                {
                    WizardBattlePortraitSlot slot = portrait == null ? null :
                        portrait.GetComponentInParent<WizardBattlePortraitSlot>();
                    if (slot != null && slot.WizardPortrait == portrait &&
                        slot.CardSlot != null && slot.CardSlot.Card == null)
                    {
                        SuspendPortrait(slot);
                    }
                }
            }

            // The caller's MoveNext already produced the first Current, so it is yielded before
            // advancing.
            do
            {
                yield return original.Current;
            }
            while (original.MoveNext());
        }
        finally
        {
            foreach ((PlayableCard card, WizardBattle3DPortrait portrait) in
                     moves)
            {
                // A count of 1 means this was the last outstanding move. The entry is removed and
                // the recorded portrait released. A count of 2 just drops to 1.
                if (temporaryMoveCounts[card] == 1)
                {
                    temporaryMoveCounts.Remove(card);
                    WizardBattlePortraitSlotPatches
                        .ReleaseDetachedPortrait(portrait);
                }
                else
                {
                    temporaryMoveCounts[card]--;
                }
            }
        }
    }

    /// <summary>
    /// Unbinds the portrait from the slot and hides it without destroying it, so a later assignment
    /// can rebind and reactivate it.
    /// </summary>
    private static void SuspendPortrait(WizardBattlePortraitSlot slot)
    {
        WizardBattle3DPortrait portrait =
            WizardBattlePortraitSlotPatches.UnbindPortrait(slot);
        portrait.gameObject.SetActive(false);
    }

    // Counts are keyed by card identity.
    private static readonly Dictionary<PlayableCard, int>
        temporaryMoveCounts =
        new Dictionary<PlayableCard, int>();

    /// <summary>
    /// Snapshot built by SetDestinationCard: the moving card, its target slot, the slot it held
    /// before, and the target's previous occupant.
    /// </summary>
    private readonly struct SlotAssignment
    {
        internal readonly PlayableCard Card;
        internal readonly CardSlot Slot;
        internal readonly CardSlot Previous;
        internal readonly PlayableCard Displaced;

        public SlotAssignment(PlayableCard card, CardSlot slot,
                              CardSlot previous, PlayableCard displaced)
        {
            Card = card;
            Slot = slot;
            Previous = previous;
            Displaced = displaced;
        }
    }
}
