/*
 * Adds a cost readout to gravestone card displays whenever a community cost reader exists. After
 * the game fills in the displayer, the postfix writes the amount into the bone-cost text and its
 * shadow and puts a cost sprite on an extra renderer beside them. That renderer is made per
 * displayer, and only when a sprite is first needed. It is held in a weak table, so it lasts only
 * as long as the displayer does. When another render layer draws the card, the sprite is cleared,
 * and the text is blanked if the auxiliary layer is a gravestone one.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(GravestoneCardDisplayer), nameof(GravestoneCardDisplayer.DisplayInfo))]
internal static class CommunityGravestoneCostPatch
{
    private static readonly ConditionalWeakTable<GravestoneCardDisplayer, SpriteRenderer> costIcons = new();

    /// <summary>
    /// Harmony skips the whole patch when no cost reader exists, so the postfix can rely on Current
    /// being set.
    /// </summary>
    private static bool Prepare() => CommunityCostReader.Current is not null;

    private static void Postfix(GravestoneCardDisplayer __instance, CardRenderInfo renderInfo, PlayableCard playableCard, bool __runOriginal)
    {
        costIcons.TryGetValue(__instance, out var spriteRenderer);
        if (__instance.costText == null || __instance.costShadow == null) return;
        if (!__runOriginal || CardRenderCameraPatches.GetMainRenderLayer(renderInfo, true) is not GravestoneRenderStatsLayer)
        {
            if (spriteRenderer != null) CostSpriteOwner.Assign(spriteRenderer, null);
            if (CardRenderCameraPatches.GetAuxiliaryRenderLayer(renderInfo) is GravestoneRenderStatsLayer) SetBoneText(__instance, string.Empty);
            return;
        }

        Sprite? sprite = null;
        var text = string.Empty;
        if (!renderInfo.hiddenCost)
        {
            sprite = CommunityCostSprite.Create(CommunityCostReader.Current!, renderInfo.baseInfo, playableCard, false, out var amount);
            // A sprite on its own stands for a zero amount, so the text stays empty. With no
            // sprite the number is shown even when it is 0, so a free card with no icon reads "0".
            if (amount > 0 || sprite == null) text = amount.ToString(CultureInfo.InvariantCulture);
        }

        SetBoneText(__instance, text);
        if (sprite != null && spriteRenderer == null)
        {
            // A destroyed renderer compares equal to null while its entry still sits in the table,
            // and GetValue would hand that entry back, so the stale entry is removed first.
            costIcons.Remove(__instance);
            spriteRenderer = costIcons.GetValue(__instance, CreateCostIcons);
        }
        if (spriteRenderer != null) CostSpriteOwner.Assign(spriteRenderer, sprite);
    }

    private static void SetBoneText(GravestoneCardDisplayer displayer, string value)
    {
        // Skipping unchanged text avoids rebuilding both meshes on every display call.
        if (displayer.costText.text == value && displayer.costShadow!.text == value) return;
        displayer.costText.text = displayer.costShadow!.text = value;
        displayer.costText.ForceMeshUpdate();
        displayer.costShadow!.ForceMeshUpdate();
    }

    private static SpriteRenderer CreateCostIcons(GravestoneCardDisplayer displayer)
    {
        var text = displayer.costText.transform;
        var gameObject = new GameObject("Cost Icons") { layer = text.gameObject.layer };
        gameObject.transform.SetParent(text.parent, false);
        gameObject.transform.localPosition = text.localPosition + new Vector3(0.34f, 0f, -0.01f);
        gameObject.transform.localRotation = text.localRotation;
        gameObject.transform.localScale = new Vector3(0.55f, 0.55f, 1f);
        var icons = gameObject.AddComponent<SpriteRenderer>();
        icons.sortingLayerID = displayer.costText.renderer.sortingLayerID;
        // One above the text's sorting order, so the icon draws over the number.
        icons.sortingOrder = displayer.costText.renderer.sortingOrder + 1;
        return icons;
    }
}
