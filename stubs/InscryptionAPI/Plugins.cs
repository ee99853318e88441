// Stand-in for the outside plug-in: its two BepInEx plug-ins, each applying its own Harmony patches to the game.
using System;
using System.Reflection;
using BepInEx;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionCommunityPatch.Card;

namespace InscryptionAPI
{
    [BepInPlugin(GUID, "API stand-in", "2.0.0")]
    public class ApiPlugin : BaseUnityPlugin
    {
        public const string GUID = "cyantist.inscryption.api";

        private void Awake() => PluginPatches.Apply(new Harmony(GUID), Logger.LogWarning,
            (typeof(PlayableCard), nameof(PlayableCard.SetInfo), typeof(CardExtensions), nameof(CardExtensions.AddCustomCostComponents), false));
    }

    internal static class PluginPatches
    {
        /// <summary>
        /// Patches each (game type, declared method) with the stand-in method of that name, as a
        /// prefix or a postfix; a target the game does not declare is reported and skipped.
        /// </summary>
        internal static void Apply(Harmony harmony, Action<object> warn, params (Type Type, string Method, Type Owner, string Patch, bool Prefix)[] patches)
        {
            foreach (var (type, method, owner, patch, prefix) in patches)
            {
                MethodBase target = AccessTools.DeclaredMethod(type, method);
                if (target == null)
                {
                    warn($"{type.Name}.{method} not found; its patch is skipped.");
                    continue;
                }
                var patchMethod = new HarmonyMethod(AccessTools.DeclaredMethod(owner, patch));
                harmony.Patch(target, prefix: prefix ? patchMethod : null, postfix: prefix ? null : patchMethod);
            }
        }
    }
}

namespace InscryptionCommunityPatch
{
    using InscryptionAPI;

    [BepInPlugin(GUID, "Community patch stand-in", "1.0.0")]
    [BepInDependency(ApiPlugin.GUID)]
    public class CommunityPatchPlugin : BaseUnityPlugin
    {
        public const string GUID = "community.inscryption.patch";

        private void Awake()
        {
            CardCostRender.RegisterCostIcons();
            PluginPatches.Apply(new Harmony(GUID), Logger.LogWarning,
                (typeof(CardDisplayer), nameof(CardDisplayer.DisplayInfo), typeof(CardCostRender), nameof(CardCostRender.CreateFullCostSprite), false),
                (typeof(CardDisplayer3D), "Awake", typeof(Part1CostEmissionMaskRender), nameof(Part1CostEmissionMaskRender.AddCostEmissionMaskOnAwake), false),
                (typeof(CardDisplayer3D), nameof(CardDisplayer3D.DisplayInfo), typeof(Part1CostEmissionMaskRender), nameof(Part1CostEmissionMaskRender.UpdateCostEmissionMask), false),
                (typeof(DiskCardGame.Card), nameof(DiskCardGame.Card.RenderCard), typeof(Part3CardCostRender), nameof(Part3CardCostRender.RenderDiskCosts), false),
                (typeof(DiskCardGame.Card), nameof(DiskCardGame.Card.UpdateLiveRenderedCard), typeof(Part3StatIcons), nameof(Part3StatIcons.UpdateLiveRenderedCard), false),
                (typeof(CardDisplayer3D), nameof(CardDisplayer3D.UpdateCardDisplayer), typeof(Part3StatIcons), nameof(Part3StatIcons.UpdateCardDisplayer), false),
                (typeof(CardRenderCamera), nameof(CardRenderCamera.UpdateCamera), typeof(Part3StatIcons), nameof(Part3StatIcons.UpdateCamera), false),
                (typeof(DiskRenderStatsLayer), nameof(DiskRenderStatsLayer.ManagedUpdate), typeof(Part3StatIcons), nameof(Part3StatIcons.RenderOpposingGemification), true),
                (typeof(CardAbilityIcons), nameof(CardAbilityIcons.UpdateAbilityIcons), typeof(RenderAdditionalSigils), nameof(RenderAdditionalSigils.AddExtraAbilityIcons), true));
        }
    }
}
