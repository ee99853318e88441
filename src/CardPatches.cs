/*
 * Hooks Card and PlayableCard so that a card's animation controller and stats layer come from its
 * CardAnimationControllerManager whenever a main binding exists. The getters fall back to the
 * game's own values otherwise. SetInfo creates or updates the manager, and RenderCard renders the
 * manager's auxiliary layers afterwards. The PlayableCard hooks keep Wizard portrait slots in step
 * as cards change info or leave their slots.
 */
namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(Card))]
internal static class CardPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Card.Anim), MethodType.Getter)]
    private static void Anim(Card __instance, ref CardAnimationController __result)
    {
        var manager = __instance.GetComponent<CardAnimationControllerManager>();
        // Without a manager or a main binding, the original getter's result is kept.
        if (manager != null && manager.TryGetMainRenderBinding(out var controller, out _))
            __result = controller;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Card.StatsLayer), MethodType.Getter)]
    private static void StatsLayer(Card __instance, ref RenderStatsLayer __result)
    {
        var manager = __instance.GetComponent<CardAnimationControllerManager>();
        if (manager != null && manager.TryGetMainRenderBinding(out _, out var layer))
            __result = layer;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Card.SetInfo))]
    private static void SetInfo(Card __instance, CardInfo info)
    {
        // As a prefix, this sets up the manager before the card's own SetInfo runs. GetOrCreate
        // may return null, hence the null-conditional call.
        if (info != null)
            CardAnimationControllerManager.GetOrCreate(__instance, info)?.SetInfo(info);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Card.RenderCard))]
    private static void RenderCard(Card __instance)
    {
        __instance.GetComponent<CardAnimationControllerManager>()?.RenderAuxiliaryLayers(__instance.RenderInfo);
        if (__instance is PlayableCard playableCard)
            WizardBattlePortraitSlotPatches.RefreshVisibleAbilities(playableCard);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.UnassignFromSlot))]
    private static void CapturePortraitSlot(PlayableCard __instance, out WizardBattlePortraitSlot __state)
    {
        __state = null;
        var manager = Singleton<WizardPortraitSlotManager>.Instance;
        // The slot is read before unassigning, while the card still occupies it. __state carries
        // it to the postfix.
        if (manager != null && __instance.OnBoard && __instance.Slot.Card == __instance)
            __state = manager.GetPortraitSlotForCardSlot(__instance.Slot);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.UnassignFromSlot))]
    private static void UnassignFromSlot(WizardBattlePortraitSlot __state)
    {
        // The portrait is released only when the slot really ended up empty.
        if (__state != null && __state.CardSlot != null && __state.CardSlot.Card == null)
            WizardBattlePortraitSlotPatches.ReleasePortrait(__state);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.SetInfo))]
    private static void RefreshWizardPortraitPanel(PlayableCard __instance)
    {
        var manager = Singleton<WizardPortraitSlotManager>.Instance;
        if (manager == null || !__instance.OnBoard)
            return;

        WizardBattlePortraitSlotPatches.ShowStatsPanelForCurrentCard(manager.GetPortraitSlotForCardSlot(__instance.Slot));
    }
}
