/*
 * Patches the mage battle portrait so that an attached MagePortraitMotion component drives its hit
 * and attack visuals. When no such component is present, the native animator takes over. Awake
 * attaches the component and death resets its pose. The attack prefix works out a projectile
 * destination, then either hands it to the component or stores it on the portrait and fires the
 * animator's attack trigger; the native method never runs. Wizard card attacks are redirected to
 * the portrait's attack. Two transpilers tint the projectile colour by gem type and let the impact
 * play without a portrait slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

/// <summary>
/// Keeps the native mage portrait model, attaching only its bounded visual motion component.
/// </summary>
[HarmonyPatch(typeof(WizardBattle3DPortrait))]
internal static class WizardBattlePortraitPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void Awake(WizardBattle3DPortrait __instance)
    {
        MagePortraitMotion.Attach(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(WizardBattle3DPortrait.PlayHitAnimation))]
    private static bool PlayHitAnimation(WizardBattle3DPortrait __instance)
    {
        // Without the component, returning true lets the native hit animation run.
        if (!__instance.TryGetComponent(out MagePortraitMotion motion))
        {
            return true;
        }
        motion.Hit();
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(WizardBattle3DPortrait.PlayDeathAnimation))]
    private static void PlayDeathAnimation(WizardBattle3DPortrait __instance)
    {
        // The prefix returns nothing, so the native death animation always runs after the pose
        // reset.
        __instance.GetComponent<MagePortraitMotion>()?.ResetPose();
    }

    internal static bool CanAnimate(WizardBattle3DPortrait portrait)
    {
        return portrait != null && portrait.anim != null && portrait.anim.isActiveAndEnabled;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(WizardBattle3DPortrait.PlayAttackAnimation))]
    private static bool PlayAttackAnimation(
        WizardBattle3DPortrait __instance, Action impactCallback, bool attackPlayer, CardSlot target)
    {
        // A portrait whose animator exists but is inactive or disabled skips the attack entirely,
        // and impactCallback is never invoked.
        if (__instance.anim != null && !CanAnimate(__instance))
        {
            return false;
        }
        WizardPortraitSlotManager slotManager = WizardPortraitSlotManager.Instance;
        WizardBattlePortraitSlot slot = slotManager != null && target != null
            ? slotManager.GetPortraitSlotForCardSlot(target) : null;
        // A target portrait is used only when WizardBattlePortraitSlotPatches.HasPortraitFor
        // accepts the slot and the target's card.
        WizardBattle3DPortrait targetPortrait = slot != null && WizardBattlePortraitSlotPatches.HasPortraitFor(slot, target.Card)
            ? slot.WizardPortrait : null;
        bool hasMotion = __instance.TryGetComponent(out MagePortraitMotion motion);
        // If the animator is null, this never defers, so the code falls through and stores the
        // projectile fields without triggering anything.
        if (!hasMotion
            && __instance.anim != null && slot != null
            && (attackPlayer ? SaveManager.SaveFile.IsMagnificus : targetPortrait != null))
        {
            // Without a motion component, the native animation handles the player-face
            // projectile in a Magnificus save and card-to-card attacks on a portrait.
            return true;
        }
        // Aim at the target portrait, otherwise above the portrait slot or the card slot,
        // scaled by its transform.
        Vector3 destination;
        if (!attackPlayer && targetPortrait != null)
        {
            destination = targetPortrait.ProjectileImpactPoint;
        }
        else if (slot != null)
        {
            // The slot's world length along its up axis gives the height scale. For example, a
            // scale of 2 puts the destination 10 units above the slot.
            float slotVectorScale = slot.transform.TransformVector(Vector3.up).magnitude;
            destination = slot.transform.position + Vector3.up * (5f * slotVectorScale);
        }
        else if (target != null)
        {
            Transform quad = target.transform.Find("Quad");
            // The Quad child's world width along its right axis, divided by 6.967659f, gives the
            // factor. Without a Quad the factor is 1, so the point is 5 units above the card slot.
            float vectorScale = quad != null ? quad.TransformVector(Vector3.right).magnitude
                / 6.967659f : 1f;
            destination = target.transform.position + Vector3.up * (5f * vectorScale);
        }
        else
        {
            // With neither a slot nor a target, the projectile aims at its own spawn point.
            destination = __instance.projectileSpawnPoint.position;
        }
        if (hasMotion)
        {
            motion.Attack(__instance, impactCallback, slot, destination);
            return false;
        }
        // Stores the callback, slot and destination on the portrait; the animator trigger is set
        // only when an animator exists.
        __instance.projectileImpactCallback = impactCallback;
        __instance.projectileTargetSlot = slot;
        __instance.projectileDestination = destination;
        if (__instance.anim != null)
        {
            __instance.anim.SetTrigger("attack");
        }
        return false;
    }

    /// <summary>
    /// This stands in for the slot's impact call inside the projectile closure. With a null slot it
    /// still plays the impact sound at the position.
    /// </summary>
    internal static void PlayProjectileImpact(
        WizardBattlePortraitSlot slot, Vector3 position, GemType gemType)
    {
        if (slot != null)
        {
            slot.PlayProjectileImpact(position, gemType);
            return;
        }
        // Without its portrait slot, still play the native impact sound.
        AudioController.Instance.PlaySound3D("wizard_projectileimpact", MixerGroup.TableObjectsSFX, position);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(WizardBattle3DPortrait.OnFireProjectileKeyframe))]
    private static IEnumerable<CodeInstruction> OnFireProjectileKeyframe(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo accentColor = AccessTools.Field(typeof(GameColors), nameof(GameColors.limeGreen));
        foreach (CodeInstruction instruction in instructions)
        {
            // The original colour load is yielded first, so lime green stays on the stack. The gem
            // type is then pushed, and the closure swaps the colour for light gray unless the gem
            // is green.
            yield return instruction;
            if (instruction.LoadsField(accentColor))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(
                    OpCodes.Ldfld, AccessTools.Field(typeof(WizardBattle3DPortrait), "gemType"));
                yield return CodeInstruction.CallClosure<Func<Color, GemType, Color>>(
                    static (color, gemType) => gemType == GemType.Green ? color : GameColors.Instance.lightGray);
            }
        }
    }

    [HarmonyPatch(typeof(CardAnimationController), nameof(CardAnimationController.PlayAttackAnimation),
        typeof(bool), typeof(CardSlot), typeof(Action))]
    private static class MageCardAttack
    {
        [HarmonyPrefix]
        private static bool Prefix(
            CardAnimationController __instance, bool attackPlayer, CardSlot targetSlot, Action impactCallback)
        {
            // Non-wizard controllers, portraits that cannot animate, and portraits without a
            // motion component keep the native card attack.
            if (__instance is not WizardCardAnimationController controller
                || !CanAnimate(controller.WizardPortrait)
                || !controller.WizardPortrait.TryGetComponent(out MagePortraitMotion motion))
            {
                return true;
            }
            if (attackPlayer && targetSlot != null && __instance.PlayableCard != null)
            {
                // A player attack becomes a card attack when the card cannot attack directly past
                // the target slot.
                attackPlayer = __instance.PlayableCard.CanAttackDirectly(targetSlot);
            }
            // The callback is wrapped by motion.TrackImpact before reaching the portrait's attack,
            // which is itself patched above.
            controller.WizardPortrait.PlayAttackAnimation(
                motion.TrackImpact(controller, impactCallback), attackPlayer, targetSlot);
            return false;
        }
    }

    [HarmonyPatch]
    private static class ProjectileImpactPatch
    {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // The closure inside OnFireProjectileKeyframe is found by its nested type and method
            // names exactly as written here.
            return AccessTools.Method(AccessTools.Inner(
                typeof(WizardBattle3DPortrait), "<>c__DisplayClass22_0"), "<OnFireProjectileKeyframe>b__0");
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo slotImpact = AccessTools.Method(
                typeof(WizardBattlePortraitSlot), nameof(WizardBattlePortraitSlot.PlayProjectileImpact));
            // Each instance call to the slot's PlayProjectileImpact becomes the static method. The
            // slot that was the receiver becomes its first argument, matching the parameters
            // (slot, position, gemType).
            return Transpilers.MethodReplacer(
                instructions, slotImpact,
                AccessTools.Method(typeof(WizardBattlePortraitPatches), nameof(PlayProjectileImpact)));
        }
    }
}
