/*
 * Tags card render requests so that renders finishing late can be told apart from current ones,
 * and routes live rendering to one camera per temple. When a stats layer owned by a card's manager
 * is queued or live-rendered, the render info may be swapped for a shallow clone. That clone keys
 * a record of the manager, the layer and the manager's revisions at that moment. The displayer
 * patches query this record for auxiliary or main layers. The texture assignment inside
 * UpdateTextureWhenReady is redirected to AssignSnapshot, which discards textures whose request is
 * no longer current.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DiskCardGame.Patches;

[HarmonyPatch(typeof(CardRenderCamera))]
public static class CardRenderCameraPatches
{
    /// <summary>
    /// A snapshot of a render's context taken at queue time. Its revisions are compared with the
    /// manager's current ones when the texture arrives.
    /// </summary>
    private sealed class RenderRequest
    {
        internal CardAnimationControllerManager Manager;
        internal RenderStatsLayer Layer;
        internal uint Revision;
        internal uint SurfaceRevision;
        internal bool Auxiliary;
    }

    /// <summary>
    /// Keyed by render info instance, so only the clones made below carry a request.
    /// </summary>
    private static readonly ConditionalWeakTable<CardRenderInfo, RenderRequest> renderRequests = new();

    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.QueueStatsLayerForRender))]
    private static void MarkRenderRequest(
        ref CardRenderInfo info, RenderStatsLayer layer, MethodBase __originalMethod)
    {
        if (info?.baseInfo == null || layer == null)
            return;

        var card = layer.GetComponentInParent<Card>();
        var manager = card != null ? card.GetComponent<CardAnimationControllerManager>() : null;
        // Layers not owned by a manager with a main binding are left to the game.
        if (manager == null || !manager.TryGetMainRenderBinding(out _, out var mainStatsLayer) || !manager.OwnsRenderLayer(layer))
            return;

        bool auxiliary = layer != mainStatsLayer;
        bool queued = __originalMethod.Name == nameof(CardRenderCamera.QueueStatsLayerForRender);
        // Canvas and gravestone layers are tested first; community costs apply to them while a
        // cost reader is active. Other paper layers follow the paper cost patch for the current
        // act.
        bool communityCosts = layer is CanvasRenderStatsLayer or GravestoneRenderStatsLayer
            ? CommunityCostReader.Current is not null
            : layer is PaperRenderStatsLayer && CommunityPaperCostPatch.AppliesInCurrentAct;
        // A main-layer live render without community costs stays untracked and keeps its original
        // info.
        if (auxiliary || queued || communityCosts)
        {
            // The ref parameter hands the original method a shallow clone, giving each tracked
            // request a fresh key. Reusing the caller's info would make ConditionalWeakTable.Add
            // throw on a second request.
            info = (CardRenderInfo)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(info, null);
            renderRequests.Add(info, new RenderRequest
            {
                Manager = manager,
                Layer = layer,
                Revision = manager.RenderBindingRevision,
                SurfaceRevision = manager.GetSurfaceRevision(layer),
                Auxiliary = auxiliary
            });
        }
    }

    // Harmony patches one target per patch method, so the live render gets its own prefix.
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.LiveRenderCard))]
    private static void MarkLiveRenderRequest(ref CardRenderInfo info, RenderStatsLayer layer, MethodBase __originalMethod) =>
        MarkRenderRequest(ref info, layer, __originalMethod);

    internal static RenderStatsLayer GetAuxiliaryRenderLayer(CardRenderInfo info)
    {
        return info is not null && renderRequests.TryGetValue(info, out var request) && request.Auxiliary
            ? request.Layer : null;
    }

    internal static RenderStatsLayer GetMainRenderLayer(CardRenderInfo info, bool requireCurrent = true)
    {
        // With requireCurrent false, a request whose binding or surface has moved on still yields
        // its layer.
        return info is not null && renderRequests.TryGetValue(info, out var request)
            && !request.Auxiliary && (!requireCurrent || IsCurrentRequest(request, request.Layer))
                ? request.Layer : null;
    }

    internal static bool IsMainPaperRequest(CardRenderInfo info)
    {
        return info is not null && renderRequests.TryGetValue(info, out var request)
            && !request.Auxiliary && request.Layer is PaperRenderStatsLayer paperLayer
            && paperLayer is not CanvasRenderStatsLayer;
    }

    internal static bool DrawsBorrowedPaperIcons(CardRenderInfo info, PaperRenderStatsLayer layer)
    {
        return info is not null && renderRequests.TryGetValue(info, out var request)
            && request.Manager != null
            && request.Manager.TryGetBorrowedAbilityIcons(out var paperLayer, out _)
            && layer == paperLayer;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(CardRenderCamera.UpdateTextureWhenReady), MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> AssignCurrentSnapshots(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var info = AccessTools.Field(__originalMethod.DeclaringType, "info");
        var main = AccessTools.Method(typeof(CardRenderCamera), nameof(CardRenderCamera.SetRenderLayerMainTexture));
        var emission = AccessTools.Method(typeof(CardRenderCamera), nameof(CardRenderCamera.SetRenderLayerEmissionTexture));
        // Patches only when the state machine has a CardRenderInfo field named info and each
        // setter is called exactly once. Otherwise the enumerator runs unchanged.
        if (info?.FieldType != typeof(CardRenderInfo) ||
            code.Count(item => item.Calls(main)) != 1 || code.Count(item => item.Calls(emission)) != 1)
        {
            Debug.LogWarning($"3DRenderer: could not locate both snapshot texture assignments.");
            return code;
        }

        // When walking backwards, each insertion shifts the matched call up while the loop
        // continues below it, so no call is visited twice.
        for (int index = code.Count - 1; index >= 0; index--)
        {
            var instruction = code[index];
            bool isMain = instruction.Calls(main);
            if (!isMain && !instruction.Calls(emission))
                continue;

            // The setter's camera, layer and texture are already on the stack. These instructions
            // append the state machine's info and the emission flag, and the call becomes a static
            // call to AssignSnapshot with the same leading arguments. Labels move so jumps still
            // run the added loads.
            code.InsertRange(index,
            [
                new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction),
                new CodeInstruction(OpCodes.Ldfld, info),
                new CodeInstruction(isMain ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1)
            ]);
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(CardRenderCameraPatches), nameof(AssignSnapshot));
        }
        return code;
    }

    private static void AssignSnapshot(CardRenderCamera camera, RenderStatsLayer layer,
        Texture texture, CardRenderInfo info, bool emission)
    {
        // A stale request, for example one recorded at binding revision 3 while the manager is now
        // at 4, has its texture destroyed instead of assigned. Info without a request is assigned
        // as before.
        if (info is not null && renderRequests.TryGetValue(info, out var request) && !IsCurrentRequest(request, layer))
        {
            UnityEngine.Object.Destroy(texture);
            return;
        }
        if (emission)
            camera.SetRenderLayerEmissionTexture(layer, texture);
        else
            camera.SetRenderLayerMainTexture(layer, texture);
    }

    private static bool IsCurrentRequest(RenderRequest request, RenderStatsLayer layer)
    {
        // A request is stale once the manager is gone, the layer differs or is disabled, the main
        // binding is lost, or either revision has changed.
        return request.Manager != null && layer != null && request.Layer == layer
            && layer.enabled && request.Manager.TryGetMainRenderBinding(out _, out _)
            && request.Revision == request.Manager.RenderBindingRevision
            && request.SurfaceRevision == request.Manager.GetSurfaceRevision(layer);
    }

    [HarmonyBefore("community.inscryption.patch")]
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.LiveRenderCard))]
    private static void RouteLiveRenderCard(ref CardRenderCamera __instance, RenderStatsLayer layer)
    {
        // Without the camera pool, the call stays on its own camera, and so does a layer matching
        // none of the types below. Canvas is checked first, so a canvas layer goes to the Wizard
        // camera even if it would also pass the paper test. The pool is indexed by the temple's
        // enum value.
        if (Plugin.CardRenderCameras == null)
            return;

        // Route by the requested layer so these calls never depend on pool ordering.
        if (layer is CanvasRenderStatsLayer)
            __instance = Plugin.CardRenderCameras[(int)CardTemple.Wizard];
        else if (layer is PaperRenderStatsLayer)
            __instance = Plugin.CardRenderCameras[(int)CardTemple.Nature];
        else if (layer is GravestoneRenderStatsLayer)
            __instance = Plugin.CardRenderCameras[(int)CardTemple.Undead];
        else if (layer is DiskRenderStatsLayer)
            __instance = Plugin.CardRenderCameras[(int)CardTemple.Tech];
    }

    // Harmony patches one target per patch method, so each call gets its own routing prefix.
    [HarmonyBefore("community.inscryption.patch")]
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.GetLiveRenderCamera))]
    private static void RouteGetLiveRenderCamera(ref CardRenderCamera __instance, RenderStatsLayer layer) => RouteLiveRenderCard(ref __instance, layer);

    [HarmonyBefore("community.inscryption.patch")]
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.StopLiveRenderCard))]
    private static void RouteStopLiveRenderCard(ref CardRenderCamera __instance, RenderStatsLayer layer) => RouteLiveRenderCard(ref __instance, layer);

    [HarmonyBefore("community.inscryption.patch")]
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CardRenderCamera.QueueStatsLayerForRender))]
    private static void RouteQueueStatsLayerForRender(ref CardRenderCamera __instance, RenderStatsLayer layer) => RouteLiveRenderCard(ref __instance, layer);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RenderStatsLayer), nameof(RenderStatsLayer.AssignCopiedRenderTexture))]
    private static void AssignCopiedRenderTexture(RenderStatsLayer __instance, bool emission)
    {
        if (!emission
            && __instance is PaperRenderStatsLayer paperLayer
            && paperLayer.GetComponentInParent<CardAnimationControllerManager>() is { } manager)
        {
            // After a main texture is copied onto a paper layer under a manager, that layer is
            // passed to ShowPaperAbilityLayer. Emission copies are ignored.
            manager.ShowPaperAbilityLayer(paperLayer);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(CardRenderCamera.ValidTextureAssignment))]
    private static void ValidTextureAssignment(RenderStatsLayer layer, Texture tex, ref bool __result)
    {
        if (
            __result
            && layer is PaperRenderStatsLayer
            && layer is not RenderLiveStatsLayer
            // Refuse a texture for a hidden layer when another paper layer on the card is enabled.
            && !layer.enabled
            && layer.GetComponents<PaperRenderStatsLayer>().Any(other => other.enabled)
        )
        {
            // Only textures the original accepted reach this point. Live layers are exempt, and
            // the refused texture is destroyed here.
            __result = false;
            UnityEngine.Object.Destroy(tex);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(CardRenderCamera.TryCreateCameraForLiveRender))]
    private static void TryCreateCameraForLiveRender(CardRenderCamera __instance)
    {
        if (Plugin.CardRenderCameras == null)
            return;

        foreach (CardRenderCamera rc in Plugin.CardRenderCameras)
        {
            // Every pooled camera gets this camera's live-camera count, so the counter stays equal
            // across the pool whichever camera created the live camera.
            if (rc != null)
                rc.totalLiveCamerasCreated = __instance.totalLiveCamerasCreated;
        }
    }
}
