/*
 * Replaces a card displayer's normal display when its render info carries an auxiliary stats
 * layer. In that case every renderer is force-hidden except those under the ability icons that
 * layer should show, and the original DisplayInfo is skipped. Each call first undoes what the
 * previous call on that displayer forced, so a later normal display starts from the prior
 * visibility. The disk and gravestone displayer overrides reuse the same prefix.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(CardDisplayer3D))]
internal static class CardDisplayerPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardDisplayer3D.DisplayInfo))]
    private static bool DisplayInfo(CardDisplayer3D __instance, CardRenderInfo renderInfo, PlayableCard playableCard)
    {
        // Restores the renderer visibility forced by the previous display of this component.
        if (visibilityOverrides.TryGetValue(__instance, out var overrides))
        {
            foreach ((var renderer, var originalValue, var forcedValue) in overrides)
            {
                // A flag is restored only if it still holds the forced value, so a change made
                // since by other code survives. Destroyed renderers compare equal to null and are
                // skipped.
                if (renderer != null && renderer.forceRenderingOff == forcedValue)
                    renderer.forceRenderingOff = originalValue;
            }
            // Removing the entry lets the Add at the end succeed, since ConditionalWeakTable.Add
            // throws on an existing key.
            visibilityOverrides.Remove(__instance);
        }

        var renderLayer = CardRenderCameraPatches.GetAuxiliaryRenderLayer(renderInfo);
        if (renderLayer == null)
            return true;

        // Stays empty unless a branch below picks icons, and then every renderer is hidden. An
        // auxiliary paper layer that does not own the borrowed icons is one such case.
        var keptIcons = Array.Empty<AbilityIconInteractable>();
        var icons = __instance.GetComponentInChildren<CardAbilityIcons>(true);
        if (icons != null)
        {
            // Only move the borrowed paper icons for the layer that owns them.
            bool ownsSharedIcons = renderLayer is PaperRenderStatsLayer layer
                && CardRenderCameraPatches.DrawsBorrowedPaperIcons(renderInfo, layer);
            bool isDisk = renderLayer is DiskRenderStatsLayer;
            if (ownsSharedIcons || isDisk)
            {
                __instance.info = renderInfo.baseInfo;
                icons.OffsetDefaultIconsPosition(renderInfo.defaultAbilitiesOffset);
                __instance.DisplayAbilityIcons(renderInfo, playableCard);

                if (ownsSharedIcons)
                {
                    if (__instance.nameText != null)
                        __instance.nameText.text = string.Empty;
                    keptIcons = icons.mergeIcons.Concat(icons.totemIcons).Concat(icons.emissiveTotemIcons)
                        .ToArray();
                }
                else if (icons.latchIcon != null)
                {
                    // Disk layers keep only the latch icon; without one, all renderers are hidden.
                    keptIcons = [icons.latchIcon];
                }
            }
        }

        var updatedRenderers = new List<(Renderer Renderer, bool OriginalValue, bool ForcedValue)>();
        var nameRenderer = __instance.nameText != null ? __instance.nameText.GetComponent<Renderer>() : null;
        var renderers = __instance.GetComponentsInChildren<Renderer>(true)
            .Append(__instance.BaseRenderer)
            .Append(nameRenderer)
            .Append(__instance.nameGraphicRenderer)
            .Distinct();
        foreach (var renderer in renderers)
        {
            if (renderer == null)
                continue;

            // True hides the renderer. For example, with only the latch kept, renderers under the
            // latch's transform stay visible and all others are forced off.
            bool visibilityValue = !keptIcons.Any(icon =>
                icon != null && renderer.transform.IsChildOf(icon.transform));
            if (renderer.forceRenderingOff != visibilityValue)
            {
                // Only changed renderers are recorded, with their prior value, so the next call
                // restores exactly these.
                updatedRenderers.Add((renderer, renderer.forceRenderingOff, visibilityValue));
                renderer.forceRenderingOff = visibilityValue;
            }
        }
        visibilityOverrides.Add(__instance, updatedRenderers);

        return false;
    }

    // Harmony patches one target per patch method, so each override gets its own prefix.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DiskScreenCardDisplayer), nameof(DiskScreenCardDisplayer.DisplayInfo))]
    private static bool DiskScreenDisplayInfo(CardDisplayer3D __instance, CardRenderInfo renderInfo, PlayableCard playableCard) =>
        DisplayInfo(__instance, renderInfo, playableCard);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GravestoneCardDisplayer), nameof(GravestoneCardDisplayer.DisplayInfo))]
    private static bool GravestoneDisplayInfo(CardDisplayer3D __instance, CardRenderInfo renderInfo, PlayableCard playableCard) =>
        DisplayInfo(__instance, renderInfo, playableCard);

    /// <summary>
    /// Returning false skips the original when there is no main portrait, which leaves the caller
    /// the default result.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardDisplayer3D.GetEmissivePortrait))]
    private static bool GetEmissivePortrait(Sprite mainPortrait)
    {
        // Avoids a binding exception while the controller is still being replaced.
        return mainPortrait != null;
    }

    /// <summary>
    /// Weak keys let an entry go away with its displayer. Each list holds the renderers whose flag
    /// was changed, with the value before and the value forced.
    /// </summary>
    private static readonly ConditionalWeakTable<CardDisplayer3D, List<(Renderer Renderer, bool OriginalValue, bool ForcedValue)>> visibilityOverrides = new();
}
