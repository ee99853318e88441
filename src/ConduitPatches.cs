/*
 * Makes conduit cards work outside the disk render style. Rendering a card shows or hides the disk
 * stats layer's conduit icon. Circuit setup adds a circuit manager to a 3D board that lacks one.
 * Passive attack buffs count the conduits linked to the card's slot.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

[HarmonyPatch]
internal static class ConduitPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Card), nameof(Card.RenderCard))]
    static void RefreshConduit(Card __instance)
    {
        var manager = __instance.GetComponent<CardAnimationControllerManager>();
        // Cards whose main binding is already a disk controller are left to their own rendering.
        if (manager == null || !manager.TryGetMainRenderBinding(out var controller, out _) ||
            controller is DiskCardAnimationController || __instance.RenderInfo.baseInfo == null) return;

        var info = __instance.RenderInfo;
        var hasConduit = info.baseInfo.HasConduitAbility() || info.temporaryMods.Exists(mod => mod.HasConduitAbility());
        // A controller is added only for conduit cards; otherwise an existing one is fetched so
        // its icon can be hidden.
        var anim = hasConduit ? manager.AddAnim<DiskCardAnimationController>(true, null) : manager.GetAnim<DiskCardAnimationController>(true);
        if (anim == null || anim.cardRenderer == null) return;

        var stats = anim.GetComponentInChildren<DiskRenderStatsLayer>(true);
        if (stats != null && stats.conduitParent != null)
        {
            if (stats.conduitParent.TryGetComponent<DiskCardConduitIcon>(out var icon)) icon.card = __instance as PlayableCard;
            // Renderers under the icon may have been forced off, so they are switched back on
            // before the icon is shown.
            if (hasConduit) foreach (var renderer in stats.conduitParent.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = false;
            stats.conduitParent.SetActive(hasConduit);
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(TurnManager), nameof(TurnManager.SetupPhase))]
    static void EnsureCircuitManager()
    {
        if (Singleton<BoardManager>.Instance is BoardManager3D boardManager3D && Singleton<ConduitCircuitManager>.Instance == null)
            boardManager3D.gameObject.AddComponent<ConduitCircuitManager>();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.GetPassiveAttackBuffs))]
    static void ApplyCircuitBuffs(PlayableCard __instance, bool __runOriginal, ref int __result)
    {
        if (!__runOriginal || !__instance.OnBoard || SaveManager.SaveFile.IsPart2 || SaveManager.SaveFile.IsPart3 ||
            Singleton<ConduitCircuitManager>.Instance == null) return;
        var conduits = Singleton<ConduitCircuitManager>.Instance.GetConduitsForSlot(__instance.Slot);
        __result += conduits.Count(card => card.HasAbility(Ability.ConduitBuffAttack));
        // For a card linked to two conduits, one with ConduitBuffAttack, the count adds 1. If the
        // card also has CellBuffSelf it gains 2 more, for 3 in all.
        if (conduits.Count > 0 && __instance.HasAbility(Ability.CellBuffSelf)) __result += 2;
    }
}
