/*
 * Harmony patches that keep each 3D wizard portrait tied to the card that actually occupies its
 * slot. When a portrait is instantiated, a weak table records the card's animation controller as
 * its owner. The death animation, the per-frame update and the release helpers clear the slot's
 * reference and the owner's reference together, and destroy a portrait only when it is still
 * parented to its slot. The summon coroutine is wrapped so it stops as soon as the occupant, the
 * card or the portrait changes. Transpilers route the ability display through
 * WizardSlotAbilityIcons, swap the player-slot test for UseCardStats, add a glitched-prefab
 * fallback, and gate view changes and the duel-disk sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches
{
    /// <summary>
    /// Keeps portrait ownership across the game's queued summon frame. The queue card
    /// briefly occupies the same slot while the board card is hidden; destroying a
    /// portrait or changing its stats panel at that moment orphans the replacement.
    /// </summary>
    [HarmonyPatch(typeof(WizardBattlePortraitSlot))]
    internal static class WizardBattlePortraitSlotPatches
    {
        /// <summary>
        /// Records the new portrait against the card's wizard animation controller, so later
        /// teardown can clear that controller's reference. Cards animated by any other controller
        /// get no entry.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("InstantiateWizardPortrait")]
        private static void TrackPortraitOwner(WizardBattlePortraitSlot __instance, PlayableCard card)
        {
            // Nothing is recorded when instantiation left the slot without a portrait.
            if (__instance.WizardPortrait == null) return;

            if (card.Anim is WizardCardAnimationController anim)
                portraitOwners.Add(__instance.WizardPortrait, anim);
        }

        /// <summary>
        /// Runs after a portrait starts dying. If its parent slot still points at it, the slot is
        /// detached, particles stop, and in board-portrait mode a visible player stats panel
        /// shrinks with the same delay. The owner link is dropped whether or not a slot still held
        /// the portrait.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(WizardBattle3DPortrait), "PlayDeathAnimation")]
        private static void DropDyingPortraitReference(WizardBattle3DPortrait __instance, float shrinkDelay)
        {
            WizardBattlePortraitSlot slot = __instance.GetComponentInParent<WizardBattlePortraitSlot>();
            if (slot != null && slot.WizardPortrait == __instance)
            {
                if (UsesBoardPortraitStats && slot.CardSlot != null &&
                    slot.CardSlot.IsPlayerSlot && slot.statsPanelParent.gameObject.activeSelf)
                    slot.HideStatsPanel(shrinkDelay);
                // Clearing the slot reference here makes ReleaseOrphanedPortrait return early, so
                // the dying portrait is not destroyed mid-animation.
                slot.WizardPortrait = null;
                StopSummonParticles(slot);
            }

            ForgetPortraitOwner(__instance);
        }

        /// <summary>
        /// Each update, drops a portrait the slot's current card does not share. For example, if a
        /// new card took the slot, its controller points at a different portrait, HasPortraitFor
        /// fails, and the old portrait is released.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("ManagedUpdate")]
        private static void ReleaseOrphanedPortrait(WizardBattlePortraitSlot __instance)
        {
            if (__instance.WizardPortrait == null) return;

            CardSlot slot = __instance.CardSlot;
            // An empty slot has a null Card, which fails IsCurrentOccupant, so its leftover
            // portrait is released too.
            if (slot == null || !HasPortraitFor(__instance, slot.Card))
                ReleasePortrait(__instance);
        }

        /// <summary>
        /// Wraps the stock summon coroutine. It runs nothing if the card is not the occupant, has
        /// no wizard controller, or the slot already has a portrait. Otherwise it steps the
        /// original only while the card, its controller, its info name and the slot's portrait
        /// remain as they were after the previous step.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("SummonAnimation")]
        private static IEnumerator GuardSummon(IEnumerator original, WizardBattlePortraitSlot __instance, PlayableCard card)
        {
            // Disposing the original when the wrapper ends or is stopped runs its pending finally
            // blocks.
            using (original as IDisposable)
            {
                if (!IsCurrentOccupant(__instance, card) ||
                    card.Anim is not WizardCardAnimationController anim ||
                    __instance.WizardPortrait != null)
                {
                    yield break;
                }

                // Captured so that a change to the card's info partway through the summon ends it.
                string cardName = card.Info.name;
                WizardBattle3DPortrait expectedPortrait = __instance.WizardPortrait;
                while (IsCurrentOccupant(__instance, card) &&
                       !card.Dead &&
                       card.Anim == anim &&
                       card.Info.name == cardName &&
                       ReferenceEquals(__instance.WizardPortrait, expectedPortrait) &&
                       original.MoveNext())
                {
                    // Whatever portrait the original set during its own step becomes the expected
                    // value, so only a change made by other code between steps stops the loop.
                    expectedPortrait = __instance.WizardPortrait;
                    yield return original.Current;
                }
            }
        }

        /// <summary>
        /// Checks the link in both directions: the card points at this slot, and the slot points
        /// back at the card.
        /// </summary>
        private static bool IsCurrentOccupant(WizardBattlePortraitSlot slot, PlayableCard card) =>
            slot != null && card != null && card.OnBoard && slot.CardSlot == card.Slot && slot.CardSlot.Card == card;

        /// <summary>
        /// True only when the slot and the occupant's controller reference the same non-null
        /// portrait.
        /// </summary>
        internal static bool HasPortraitFor(WizardBattlePortraitSlot slot, PlayableCard card) =>
            IsCurrentOccupant(slot, card) && slot.WizardPortrait != null &&
            card.Anim is WizardCardAnimationController anim && anim.WizardPortrait == slot.WizardPortrait;

        /// <summary>
        /// False when no 3D board manager exists or when it is the Magnificus one.
        /// </summary>
        private static bool IsOutsideMagnificus =>
            Singleton<BoardManager3D>.Instance is BoardManager3D board && board is not MagnificusBoardManager;

        private static bool UsesBoardPortraitStats =>
            IsOutsideMagnificus && Plugin.Config.UsingWizard3DPortraits;

        /// <summary>
        /// Outside Magnificus, the result depends only on the config flag. Inside it, the stock
        /// player-slot rule applies. Example: outside Magnificus with 3D portraits on, this returns
        /// false, so the slot's own stats panel is used for player cards as well.
        /// </summary>
        private static bool UseCardStats(CardSlot slot) =>
            IsOutsideMagnificus ? !Plugin.Config.UsingWizard3DPortraits : slot.IsPlayerSlot;

        /// <summary>
        /// Shows the slot stats panel only when the slot panel is in use and the current card owns
        /// the slot's portrait.
        /// </summary>
        internal static void ShowStatsPanelForCurrentCard(WizardBattlePortraitSlot slot)
        {
            if (slot != null && slot.CardSlot != null &&
                !UseCardStats(slot.CardSlot) && HasPortraitFor(slot, slot.CardSlot.Card))
            {
                slot.ShowStatsPanel();
            }
        }

        /// <summary>
        /// Replaces only the game-owned ability display.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch("ShowStatsPanel")]
        private static IEnumerable<CodeInstruction> RouteSlotAbilityDisplay(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Looks for the single store to prevHealthValue, which must be followed by a call to
            // the Abilities getter and end in ret. A call is inserted right after that store; if
            // it returns true, execution jumps to the ret and the stock ability display is
            // skipped.
            List<CodeInstruction> code = instructions.ToList();
            var previousHealth = AccessTools.DeclaredField(typeof(WizardBattlePortraitSlot), "prevHealthValue");
            MethodInfo abilities = AccessTools.PropertyGetter(typeof(CardInfo), "Abilities");

            int previousHealthStore = previousHealth == null ? -1 :
                code.FindIndex(instruction => instruction.StoresField(previousHealth));
            int abilitiesLoad = abilities == null ? -1 :
                code.FindIndex(instruction => instruction.Calls(abilities));
            CodeInstruction returnInstruction = code.LastOrDefault();

            // A second store to prevHealthValue counts as a mismatch, because the last store found
            // must be the first one.
            if (previousHealthStore < 0 || abilitiesLoad <= previousHealthStore ||
                returnInstruction?.opcode != OpCodes.Ret ||
                code.FindLastIndex(instruction => instruction.StoresField(previousHealth)) != previousHealthStore)
            {
                // On any mismatch the method is returned unchanged, keeping the stock display.
                Debug.LogWarning("3DRenderer: could not locate the Wizard slot ability display.");
                return code;
            }

            var skipStockDisplay = generator.DefineLabel();
            // The label sits on the final ret, so branching to it simply ends ShowStatsPanel.
            returnInstruction.labels.Add(skipStockDisplay);
            code.InsertRange(previousHealthStore + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                CodeInstruction.Call(typeof(WizardBattlePortraitSlotPatches), nameof(ShowManagedAbilities)),
                new CodeInstruction(OpCodes.Brtrue, skipStockDisplay)
            });

            return code;
        }

        /// <summary>
        /// Returning false lets the stock display run. That happens when board-portrait stats are
        /// off or the slot lacks the icon component.
        /// </summary>
        private static bool ShowManagedAbilities(WizardBattlePortraitSlot slot)
        {
            if (!UsesBoardPortraitStats || !slot.TryGetComponent(out WizardSlotAbilityIcons icons))
                return false;

            icons.Refresh(slot.CardSlot.Card);
            return true;
        }

        /// <summary>
        /// Refreshes the slot's ability icons only while its stats panel is visible and the card
        /// owns the portrait shown.
        /// </summary>
        internal static void RefreshVisibleAbilities(PlayableCard card)
        {
            if (!UsesBoardPortraitStats || card.Dead || !card.OnBoard) return;

            // If there is no manager, slot becomes null and HasPortraitFor rejects it.
            WizardBattlePortraitSlot slot = Singleton<WizardPortraitSlotManager>.Instance?
                .GetPortraitSlotForCardSlot(card.Slot);

            if (HasPortraitFor(slot, card) &&
                slot.statsPanelParent.gameObject.activeSelf &&
                slot.TryGetComponent(out WizardSlotAbilityIcons icons))
            {
                icons.Refresh(card);
            }
        }

        /// <summary>
        /// Reports whether this card's stats appear in its slot panel. A dead card that was hidden
        /// counts as visible without any slot lookup.
        /// </summary>
        internal static bool HasVisibleSlotStats(PlayableCard card, WizardCardAnimationController anim, bool wasHidden)
        {
            if (!UsesBoardPortraitStats || card == null || !card.OnBoard || card.Slot.Card != card)
                return false;

            if (card.Dead && wasHidden) return true;

            WizardBattlePortraitSlot slot = Singleton<WizardPortraitSlotManager>.Instance?
                .GetPortraitSlotForCardSlot(card.Slot);

            return slot != null && slot.WizardPortrait != null && slot.WizardPortrait == anim.WizardPortrait &&
                   slot.statsPanelParent.gameObject.activeSelf;
        }

        /// <summary>
        /// Loads the per-card prefab, or the glitched one for glitched slots or missing prefabs. If
        /// neither loads, the existing portrait is kept. Otherwise the old portrait is released
        /// first, so the new one goes through TrackPortraitOwner cleanly.
        /// </summary>
        internal static void SpawnPortraitImmediately(
            WizardBattlePortraitSlot slot, PlayableCard card, CardInfo info)
        {
            GameObject prefab = slot.glitched
                ? null : ResourceBank.Get<GameObject>("Prefabs/FinaleMagnificus/Wizard3DPortrait_" + info.name);

            if (prefab == null)
                prefab = ResourceBank.Get<GameObject>("Prefabs/FinaleMagnificus/Wizard3DPortrait_Glitched");

            if (prefab != null)
            {
                ReleasePortrait(slot);
                slot.InstantiateWizardPortrait(card, prefab);
                slot.WizardPortrait.PlaySpawnAnimation(true);
            }
        }

        /// <summary>
        /// Cancels wizard-only presentation without removing the moving card model.
        /// </summary>
        internal static WizardBattle3DPortrait UnbindPortrait(WizardBattlePortraitSlot slot)
        {
            // Returns the portrait without destroying it; the caller decides whether it survives.
            WizardBattle3DPortrait portrait = slot.WizardPortrait;
            slot.WizardPortrait = null;
            if (slot.statsPanelParent.gameObject.activeSelf)
                slot.HideStatsPanel(0f);
            StopSummonParticles(slot);
            slot.glowSlotParent.gameObject.SetActive(false);
            return portrait;
        }

        internal static void ReleasePortrait(WizardBattlePortraitSlot slot)
        {
            if (slot == null || slot.WizardPortrait == null) return;

            // A portrait that has been moved under another parent survives the unbind.
            WizardBattle3DPortrait portrait = UnbindPortrait(slot);
            // Only a child of its own slot is stale.
            if (portrait.transform.parent == slot.transform)
                DestroyPortrait(portrait);
        }

        /// <summary>
        /// Acts only on portraits this class is tracking, and destroys one that no parent slot
        /// claims as its current portrait.
        /// </summary>
        internal static void ReleaseDetachedPortrait(WizardBattle3DPortrait portrait)
        {
            if (portrait == null || !portraitOwners.TryGetValue(portrait, out WizardCardAnimationController _))
                return;

            WizardBattlePortraitSlot parent = portrait.GetComponentInParent<WizardBattlePortraitSlot>();
            if (parent == null || parent.WizardPortrait != portrait)
                DestroyPortrait(portrait);
        }

        internal static void DestroyPortrait(WizardBattle3DPortrait portrait)
        {
            // The owner link is dropped before CleanUpAndDestroy, so the controller never keeps a
            // reference to a destroyed portrait.
            ForgetPortraitOwner(portrait);
            portrait.CleanUpAndDestroy();
        }

        private static void ForgetPortraitOwner(WizardBattle3DPortrait portrait)
        {
            // The owner's field is cleared only if it still points at this portrait, so a newer
            // portrait on the same controller stays untouched.
            if (portraitOwners.TryGetValue(portrait, out WizardCardAnimationController owner) && owner != null &&
                owner.WizardPortrait == portrait)
                owner.WizardPortrait = null;
            portraitOwners.Remove(portrait);
        }

        private static void StopSummonParticles(WizardBattlePortraitSlot slot)
        {
            // Unity's emission module is a view onto the particle system, so setting the rate here
            // stops new particles while existing ones finish.
            ParticleSystem.EmissionModule emission = slot.glowSlotParticles.emission;
            emission.rateOverTime = 0f;
        }

        /// <summary>
        /// Limits the stock check to cards that still need a portrait or that have
        /// a queued frame in this slot.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("RespondsToOtherCardResolve")]
        private static void RespondsToOtherCardResolve(
            WizardBattlePortraitSlot __instance, PlayableCard otherCard, ref bool __result)
        {
            // Narrows the stock answer; it can only turn true into false.
            __result = __result && (NeedsPortrait(otherCard) || HasQueuedFrameFor(__instance, otherCard));
        }

        [HarmonyPostfix, HarmonyPatch("OnOtherCardResolve")]
        private static IEnumerator CloseQueueFrameWithoutSummon(
            IEnumerator original, WizardBattlePortraitSlot __instance, PlayableCard otherCard)
        {
            // The stock handler runs for dead cards, or for an occupant still lacking a portrait.
            // Yielding it lets Unity run it as a nested coroutine.
            if (otherCard.Dead || (IsCurrentOccupant(__instance, otherCard) && NeedsPortrait(otherCard)))
            {
                yield return original;
            }
            else if (HasQueuedFrameFor(__instance, otherCard))
            {
                // Snaps the queue card to its hidden state at time zero, closing the queued frame
                // without a summon.
                __instance.queueCardAnim.Play("hidden", 0, 0f);
            }
        }

        private static bool NeedsPortrait(PlayableCard card) =>
            card.Anim is WizardCardAnimationController anim && anim.WizardPortrait == null;

        /// <summary>
        /// Matches an opponent card from the queue in this slot while the queue card is shown with
        /// the same CardInfo reference.
        /// </summary>
        private static bool HasQueuedFrameFor(WizardBattlePortraitSlot slot, PlayableCard card) =>
            card.OpponentCard && card.OriginatedFromQueue && slot.CardSlot == card.Slot &&
            slot.queueCardParent.gameObject.activeSelf && slot.queueCard.Info == card.Info;

        [HarmonyPostfix, HarmonyPatch("RespondsToOtherCardDie")]
        private static void RespondsToOtherCardDie(
            WizardBattlePortraitSlot __instance, PlayableCard card, ref bool __result)
        {
            // Limits death handling to a card whose controller's portrait equals this slot's
            // portrait.
            __result = __result &&
                       card.Anim is WizardCardAnimationController anim &&
                       __instance.WizardPortrait == anim.WizardPortrait;
        }

        /// <summary>
        /// Rewrites the resolve coroutine's MoveNext, gating the duel-disk sound call and every
        /// view switch or view-lock setter call.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch("OnOtherCardResolve", MethodType.Enumerator)]
        private static IEnumerable<CodeInstruction> OnOtherCardResolve(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var onCardPlayed = AccessTools.Method(typeof(MagnificusDuelDisk), nameof(MagnificusDuelDisk.OnCardPlayed));

            MethodInfo switchToView = AccessTools.Method(typeof(ViewManager), nameof(ViewManager.SwitchToView));
            MethodInfo setViewLock = AccessTools.PropertySetter(typeof(ViewController), nameof(ViewController.LockState));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(onCardPlayed))
                {
                    var useMagnificusSound = generator.DefineLabel();
                    var skipMagnificusCardSound = generator.DefineLabel();
                    // The top stack value is duplicated and tested as a Unity object. Labels move
                    // here so jumps that targeted the original call now reach the test.
                    yield return new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                        typeof(UnityEngine.Object), "op_Implicit", new[] { typeof(UnityEngine.Object) }));
                    yield return new CodeInstruction(OpCodes.Brtrue, useMagnificusSound);
                    // Pops the call's arguments plus its instance, then plays the fallback sound
                    // instead.
                    for (int pop = 0; pop < ((MethodInfo)instruction.operand).GetParameters().Length + 1; pop++)
                        yield return new CodeInstruction(OpCodes.Pop);
                    yield return CodeInstruction.Call(typeof(WizardBattlePortraitSlotPatches), nameof(OnCardPlayed));
                    yield return new CodeInstruction(OpCodes.Br, skipMagnificusCardSound);
                    yield return new CodeInstruction(OpCodes.Nop) { labels = { useMagnificusSound } };
                    // A copy of the original call, reached only when the test succeeded.
                    yield return new CodeInstruction(instruction);
                    yield return new CodeInstruction(OpCodes.Nop) { labels = { skipMagnificusCardSound } };
                    continue;
                }

                if (instruction.Calls(switchToView) || instruction.Calls(setViewLock))
                {
                    var noViewPresenter = generator.DefineLabel();
                    var skipViewChange = generator.DefineLabel();
                    MethodInfo saveFileGetter = AccessTools.PropertyGetter(typeof(SaveManager), nameof(SaveManager.SaveFile));
                    MethodInfo isMagnificusGetter = AccessTools.PropertyGetter(typeof(SaveFile), nameof(SaveFile.IsMagnificus));

                    // Only a Magnificus save keeps the view change; otherwise its arguments and
                    // instance are popped and the call is skipped.
                    yield return new CodeInstruction(OpCodes.Call, saveFileGetter).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Callvirt, isMagnificusGetter);
                    yield return new CodeInstruction(OpCodes.Brtrue, noViewPresenter);
                    for (int pop = 0;
                         pop < ((MethodInfo)instruction.operand).GetParameters().Length + 1;
                         pop++)
                    {
                        yield return new CodeInstruction(OpCodes.Pop);
                    }
                    yield return new CodeInstruction(OpCodes.Br, skipViewChange);
                    yield return new CodeInstruction(OpCodes.Nop) { labels = { noViewPresenter } };
                    yield return new CodeInstruction(instruction);
                    yield return new CodeInstruction(OpCodes.Nop) { labels = { skipViewChange } };
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Falls back to the glitched portrait when a card's own portrait prefab is missing.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch("SummonAnimation", MethodType.Enumerator)]
        private static IEnumerable<CodeInstruction> SummonAnimation(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Rewrites the summon coroutine's MoveNext. Player-slot checks become UseCardStats,
            // and each prefab lookup gets a glitched fallback.
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo resourceGet = AccessTools.Method(typeof(ResourceBank), "Get",
                new[] { typeof(string) }, new[] { typeof(GameObject) });
            MethodInfo hasObject = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit",
                new[] { typeof(UnityEngine.Object) });
            MethodInfo isPlayerSlot = AccessTools.PropertyGetter(typeof(CardSlot), nameof(CardSlot.IsPlayerSlot));
            MethodInfo useCardStats = AccessTools.Method(typeof(WizardBattlePortraitSlotPatches), nameof(UseCardStats));

            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                if (instruction.Calls(isPlayerSlot))
                {
                    // The CardSlot already on the stack becomes UseCardStats' argument. Call
                    // replaces callvirt because the target is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = useCardStats;
                }
                yield return instruction;

                // Only lookups whose path is not a literal get the fallback, so the fallback's own
                // literal lookup is never wrapped again. The index check keeps index - 1 in range.
                if (index <= 0 || !code[index].Calls(resourceGet) ||
                    code[index - 1].opcode == OpCodes.Ldstr)
                    continue;

                var loadedPrefab = generator.DefineLabel();
                // If the loaded prefab is null, it is popped and the glitched prefab is loaded in
                // its place.
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Call, hasObject);
                yield return new CodeInstruction(OpCodes.Brtrue, loadedPrefab);
                yield return new CodeInstruction(OpCodes.Pop);
                yield return new CodeInstruction(OpCodes.Ldstr,
                    "Prefabs/FinaleMagnificus/Wizard3DPortrait_Glitched");
                yield return new CodeInstruction(OpCodes.Call, resourceGet);
                yield return new CodeInstruction(OpCodes.Nop) { labels = { loadedPrefab } };
            }
        }

        /// <summary>
        /// Plays the card-played sound at the board's position with a 0.8 spatial blend.
        /// </summary>
        private static void OnCardPlayed()
        {
            AudioController.Instance.PlaySound3D(
                    "dueldisk_card_played",
                    MixerGroup.TableObjectsSFX,
                    BoardManager.Instance.transform.position,
                    1f,
                    0f,
                    new AudioParams.Pitch(AudioParams.Pitch.Variation.VerySmall))
                .spatialBlend = 0.8f;
        }

        /// <summary>
        /// Maps portraits to owners with weak keys, so an entry does not keep its portrait alive.
        /// </summary>
        private static readonly ConditionalWeakTable<WizardBattle3DPortrait, WizardCardAnimationController> portraitOwners =
            new ConditionalWeakTable<WizardBattle3DPortrait, WizardCardAnimationController>();
    }
}
