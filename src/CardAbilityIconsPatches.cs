/*
 * Patches CardAbilityIcons.UpdateAbilityIcons. The transpiler filters each read of the merge,
 * totem and latch flags through config-driven checks, and the latch check may also attach and
 * enable a disk renderer layer. When a card borrows paper icons, the prefix swaps in the borrowed
 * icon lists. The finalizer restores them and reapplies borrowed interaction state, even if the
 * update throws. A postfix forwards interaction toggles to the borrowed icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

/// <summary>
/// Centralized ability icon overrides for both renderer families.
/// </summary>
[HarmonyPatch(typeof(CardAbilityIcons))]
internal static class CardAbilityIconsPatches
{
    /// <summary>
    /// Applies local icon and latch reconciliation without duplicating the
    /// display-state phases owned by each renderer.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch("UpdateAbilityIcons")]
    private static IEnumerable<CodeInstruction> UpdateAbilityIcons(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var fromMerge = AccessTools.Field(typeof(CardModificationInfo),
            nameof(CardModificationInfo.fromCardMerge));
        var fromTotem = AccessTools.Field(typeof(CardModificationInfo),
            nameof(CardModificationInfo.fromTotem));
        var fromLatch = AccessTools.Field(typeof(CardModificationInfo),
            nameof(CardModificationInfo.fromLatch));
        // Consumes the loaded flag, the instance and argument 1, and pushes a bool, so it can only
        // turn true into false. For example, a merge mod on a card using paper icons with paper
        // merge off yields false.
        CodeInstruction mergesEnabled =
            CodeInstruction.CallClosure<Func<bool, CardAbilityIcons, CardInfo, bool>>(
                (flag, instance, info) => flag &&
                    (Plugin.Config.UsingPaperMergeAbilities ||
                     !UsesPaperModificationIcons(instance, info)));
        CodeInstruction totemsEnabled =
            CodeInstruction.CallClosure<Func<bool, CardAbilityIcons, CardInfo, bool>>(
                (flag, instance, info) => flag &&
                    (Plugin.Config.UsingPaperTotemAbilities ||
                     !UsesPaperModificationIcons(instance, info)));
        // Tech-temple cards keep the flag. Other cards also need UsingDiskLatchAbility. When the
        // flag survives, a disk controller is added, its stats layer enabled, and a missing
        // latchIcon taken from the disk renderer's icons, inactive ones included.
        CodeInstruction activateDiskLatches =
            CodeInstruction.CallClosure<Func<bool, CardAbilityIcons, CardInfo, bool>>(
                (flag, instance, info) =>
                {
                    if (info.temple != CardTemple.Tech)
                    {
                        flag &= Plugin.Config.UsingDiskLatchAbility;
                        if (flag)
                        {
                            CardAnimationControllerManager manager =
                                instance.GetComponentInParent<
                                    CardAnimationControllerManager>();
                            if (manager != null)
                            {
                                DiskCardAnimationController diskAnim =
                                    manager.AddAnim<DiskCardAnimationController>();
                                if (diskAnim != null &&
                                    diskAnim.cardRenderer.TryGetComponent(
                                        out DiskRenderStatsLayer diskLayer))
                                {
                                    diskLayer.enabled = true;
                                }
                                if (diskAnim != null && instance.latchIcon == null)
                                {
                                    instance.latchIcon = diskAnim.cardRenderer
                                        .GetComponentInChildren<CardAbilityIcons>(
                                            true)?.latchIcon;
                                }
                            }
                        }
                    }
                    return flag;
                });

        // The i += 3 steps past the three inserted instructions, and the loop increment then moves
        // beyond them.
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].LoadsField(fromMerge))
            {
                code.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(mergesEnabled)
                });
                i += 3;
            }
            else if (code[i].LoadsField(fromTotem))
            {
                code.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(totemsEnabled)
                });
                i += 3;
            }
            else if (code[i].LoadsField(fromLatch))
            {
                code.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(activateDiskLatches)
                });
                i += 3;
            }
        }
        return code;
    }

    /// <summary>
    /// Borrows only the ability-owned slots while the complete display
    /// sequence runs, then restores the original references.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("UpdateAbilityIcons")]
    private static void PrepareBorrowedIcons(CardAbilityIcons __instance,
        CardInfo info, List<CardModificationInfo> mods, out IconLists __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        CardAnimationControllerManager manager =
            __instance.GetComponentInParent<CardAnimationControllerManager>();
        // Swapping applies only to the manager's own card icons, when that manager borrows paper
        // icons and info is present.
        if (manager == null || manager.Card == null ||
            manager.Card.AbilityIcons != __instance ||
            !manager.UsesBorrowedPaperIcons || info == null)
        {
            return;
        }

        // mods may be null and is then treated as empty.
        List<CardModificationInfo> sources = info.Mods
            .Concat(mods ?? Enumerable.Empty<CardModificationInfo>()).ToList();
        bool useMerge = Plugin.Config.UsingPaperMergeAbilities &&
            sources.Any(mod => mod.fromCardMerge);
        bool useTotem = Plugin.Config.UsingPaperTotemAbilities &&
            sources.Any(mod => mod.fromTotem);
        manager.SetBorrowedAbilityUsage(useMerge, useTotem);
        // Lists are swapped only when a borrowed icon source is available. Otherwise the state
        // stays null.
        if (manager.TryGetBorrowedAbilityIcons(
                out PaperRenderStatsLayer _, out CardAbilityIcons source))
        {
            __state = new IconLists(__instance, source, manager,
                                    useMerge, useTotem);
        }
    }

    /// <summary>
    /// As a finalizer this also runs when the update throws, so borrowed lists are not left on the
    /// target.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch("UpdateAbilityIcons")]
    private static void RestoreBorrowedIcons(CardAbilityIcons __instance,
                                             IconLists __state)
    {
        if (__state != null)
        {
            __state.Restore(__instance);
            __state.Manager.ApplyBorrowedInteraction();
        }
    }

    /// <summary>
    /// The manager's setting wins when present. Without one, every temple other than Nature or
    /// Wizard counts as paper.
    /// </summary>
    private static bool UsesPaperModificationIcons(CardAbilityIcons instance,
                                                   CardInfo info)
    {
        CardAnimationControllerManager manager =
            instance.GetComponentInParent<CardAnimationControllerManager>();
        if (manager != null)
        {
            return manager.UsesBorrowedPaperIcons;
        }
        return info != null &&
            info.temple is not (CardTemple.Nature or CardTemple.Wizard);
    }

    /// <summary>
    /// Holds the target's original lists and materials so the borrowed ones can be put back.
    /// </summary>
    private sealed class IconLists
    {
        private readonly List<AbilityIconInteractable> merge, totem,
                                                       emissiveTotem;
        private readonly Material emissiveMaterial, totemMaterial;
        private readonly CardAbilityIcons source;
        internal readonly CardAnimationControllerManager Manager;

        /// <summary>
        /// Originals are saved before any swap. Materials are filled only where null. The emissive
        /// material is filled even when neither merge nor totem is borrowed.
        /// </summary>
        internal IconLists(CardAbilityIcons target, CardAbilityIcons source,
                           CardAnimationControllerManager manager,
                           bool useMerge, bool useTotem)
        {
            this.source = source;
            Manager = manager;
            merge = target.mergeIcons;
            totem = target.totemIcons;
            emissiveTotem = target.emissiveTotemIcons;
            emissiveMaterial = target.emissiveIconMat;
            totemMaterial = target.totemIconMat;
            if (useMerge)
            {
                target.mergeIcons = source.mergeIcons;
            }
            if (useTotem)
            {
                target.totemIcons = source.totemIcons;
                target.emissiveTotemIcons = source.emissiveTotemIcons;
                target.totemIconMat ??= source.totemIconMat;
            }
            target.emissiveIconMat ??= source.emissiveIconMat;
        }

        /// <summary>
        /// Each field is reverted only while it still references the source's object. A value
        /// replaced during the update by something else is left in place.
        /// </summary>
        internal void Restore(CardAbilityIcons target)
        {
            if (target.mergeIcons == source.mergeIcons)
            {
                target.mergeIcons = merge;
            }
            if (target.totemIcons == source.totemIcons)
            {
                target.totemIcons = totem;
            }
            if (target.emissiveTotemIcons == source.emissiveTotemIcons)
            {
                target.emissiveTotemIcons = emissiveTotem;
            }
            if (ReferenceEquals(target.emissiveIconMat, source.emissiveIconMat))
            {
                target.emissiveIconMat = emissiveMaterial;
            }
            if (ReferenceEquals(target.totemIconMat, source.totemIconMat))
            {
                target.totemIconMat = totemMaterial;
            }
        }
    }

    // Passes interaction changes on to any borrowed ability icons.
    [HarmonyPostfix]
    [HarmonyPatch("SetInteractionEnabled")]
    private static void SetInteractionEnabled(CardAbilityIcons __instance,
                                              bool interactionEnabled)
    {
        // The null-conditional makes this a no-op for icons without a controller manager.
        __instance.GetComponentInParent<CardAnimationControllerManager>()
            ?.SetBorrowedInteraction(__instance, interactionEnabled);
    }
}
