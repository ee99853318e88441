/*
 * Keeps the controllers for one card's paper, wizard, gravestone and disk models (and their giant
 * subtypes) in a list and switches which one is enabled. When a model is missing, its branch is
 * built from an existing controller or a prefab, and the shared serialized settings are copied
 * over. SetInfo resolves the controller type for new card info, releases or keeps wizard portraits
 * and live paper layers, and then calls ActivateAnim, which moves the renderer position, scale,
 * animator, icon references and dust particles onto the replacement. Render code reads the active
 * binding through TryGetMainRenderBinding and watches revision counters, which go up whenever the
 * active layer or a paper surface changes. Gravestone and disk models can borrow the paper or
 * canvas layer's ability icons: UpdateAnim keeps that layer visible and ManagedLateUpdate moves it
 * to follow the active renderer. Once the layout fails its checks, bindingSuspended latches and
 * blocks all further changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DiskCardGame.Patches
{
    // Switches a card between its paper, gravestone, disk and wizard models and
    // lets non-paper models borrow the paper model's ability icons.
    public class CardAnimationControllerManager : ManagedBehaviour
    {
        /// <summary>
        /// Set when a wizard model is turned into a paper model and paper effects are added under
        /// its renderer; the next paper activation clears it and rebinds the animator once.
        /// </summary>
        private bool paperEffectsNeedRebind;
        /// <summary>
        /// Paper layer that UpdateAnim keeps drawn while a gravestone or disk model is active. Only
        /// ShowPaperAbilityLayer sets it; activation and ClearBorrowedAbilityIcons reset it to
        /// null.
        /// </summary>
        private PaperRenderStatsLayer renderedPaperAbilityLayer;
        /// <summary>
        /// Source chosen by SetBorrowedAbilityUsage: the paper or canvas layer, its
        /// CardAbilityIcons, and the transform of the renderer that FollowBorrowedAbilityModel
        /// moves. All three are set together and cleared together.
        /// </summary>
        private PaperRenderStatsLayer borrowedAbilityLayer;
        private CardAbilityIcons borrowedAbilityIcons;
        private Transform borrowedAbilityModel;
        /// <summary>
        /// Which icon groups on the borrowed icons may be interactive; the totem flag covers both
        /// the plain and the emissive totem lists.
        /// </summary>
        private bool borrowingMergeIcons;
        private bool borrowingTotemIcons;
        /// <summary>
        /// Last result of HasVisibleSlotStats. ManagedLateUpdate reruns UpdateAnim only when this
        /// value flips.
        /// </summary>
        private bool wizardCardHiddenBySlot;
        /// <summary>
        /// The controller currently enabled. Every other controller in anims is kept disabled.
        /// </summary>
        private CardAnimationController activeAnim;
        /// <summary>
        /// The layer last seen for activeAnim. TryGetMainRenderBinding compares against it to
        /// detect a changed layer and bump RenderBindingRevision.
        /// </summary>
        private RenderStatsLayer activeLayer;
        /// <summary>
        /// Latches to true in CanChangeBinding when the layout stops matching. Nothing in this
        /// class sets it back to false.
        /// </summary>
        private bool bindingSuspended;
        /// <summary>
        /// Caller-controlled switch from SetBorrowedInteraction, combined with face-down state and
        /// the borrowing flags in ApplyBorrowedInteraction.
        /// </summary>
        private bool abilityInteractionEnabled = true;
        /// <summary>
        /// Per-object counters, so every layer component on one game object shares a revision. An
        /// object with no entry reads as revision 0.
        /// </summary>
        private readonly Dictionary<GameObject, uint> paperSurfaceRevisions = new Dictionary<GameObject, uint>();

        /// <summary>
        /// Each access calls GetComponent again; nothing is cached.
        /// </summary>
        public Card Card => GetComponent<Card>();
        public PlayableCard PlayableCard => GetComponent<PlayableCard>();
        public SelectableCard SelectableCard => GetComponent<SelectableCard>();
        /// <summary>
        /// Goes up whenever the active controller or its layer changes, so readers can compare
        /// against a stored value to know they must rebind.
        /// </summary>
        internal uint RenderBindingRevision { get; private set; }

        /// <summary>
        /// Non-paper layers always report 0. The is test also matches derived paper layers such as
        /// canvas layers. The first InvalidatePaperSurface on an object stores 1.
        /// </summary>
        internal uint GetSurfaceRevision(RenderStatsLayer layer) =>
            layer is PaperRenderStatsLayer && paperSurfaceRevisions.TryGetValue(layer.gameObject, out uint revision) ? revision : 0;

        public CardAnimationController Anim => activeAnim;
        /// <summary>
        /// Looked up on each call rather than cached, so it reflects layer changes immediately.
        /// </summary>
        public RenderStatsLayer StatsLayer => FindStatsLayer(activeAnim);

        /// <summary>
        /// An existing manager is returned without rechecking anything. Otherwise a manager is
        /// added only when the info resolves to a model, the first enabled controller on the card
        /// object is a known type with a stats layer, and the layout passes HasSupportedLayout; in
        /// every other case nothing is added and null is returned.
        /// </summary>
        internal static CardAnimationControllerManager GetOrCreate(Card card, CardInfo info)
        {
            CardAnimationControllerManager manager = card.GetComponent<CardAnimationControllerManager>();
            if (manager != null)
            {
                return manager;
            }

            // Only controllers on the card object itself are considered here, not children; the
            // first enabled one stands for the current model.
            CardAnimationController anim = card.GetComponents<CardAnimationController>()
                .FirstOrDefault(item => item.enabled);
            if (!CardModelSelection.TryResolve(info, card is PlayableCard, out _, out _) ||
                anim == null || !CardModelSelection.IsKnownController(anim.GetType()) ||
                FindStatsLayer(anim) == null || !HasSupportedLayout(card))
            {
                return null;
            }

            return card.gameObject.AddComponent<CardAnimationControllerManager>();
        }

        /// <summary>
        /// anim is written even when the result is false. A call can have a side effect: if the
        /// active layer differs from the one seen last time, activeLayer is updated and
        /// RenderBindingRevision goes up. The result is true only when not suspended, the
        /// controller is enabled, and its layer exists and is enabled.
        /// </summary>
        internal bool TryGetMainRenderBinding(out CardAnimationController anim, out RenderStatsLayer layer)
        {
            anim = activeAnim;
            layer = null;
            if (bindingSuspended || anim == null || !anim.enabled)
            {
                return false;
            }

            // Looked up again instead of trusting activeLayer, because layers can be swapped on
            // the same object (for example paper to canvas) without the controller changing.
            layer = FindStatsLayer(anim);
            if (!ReferenceEquals(activeLayer, layer))
            {
                activeLayer = layer;
                InvalidateRenderBinding();
            }

            return layer != null && layer.enabled;
        }

        /// <summary>
        /// Maps a controller to the one stats layer type it draws with. Giant subclasses match
        /// through their base type's is test, and the first matching test picks the type. Returns
        /// null for a null controller, a controller without a cardRenderer, or an unknown
        /// controller.
        /// </summary>
        private static RenderStatsLayer FindStatsLayer(CardAnimationController anim)
        {
            if (anim == null || anim.cardRenderer == null)
            {
                return null;
            }

            System.Type layerType =
                anim is WizardCardAnimationController ? typeof(CanvasRenderStatsLayer) :
                anim is DiskCardAnimationController ? typeof(DiskRenderStatsLayer) :
                anim is GravestoneCardAnimationController ? typeof(GravestoneRenderStatsLayer) :
                anim is PaperCardAnimationController ? typeof(PaperRenderStatsLayer) :
                null;

            if (layerType == null)
            {
                return null;
            }

            // GetType excludes derived layers.
            return anim.GetComponentsInChildren<RenderStatsLayer>(true)
                .FirstOrDefault(layer =>
                    (layer.GetType() == layerType ||
                     (layerType == typeof(PaperRenderStatsLayer) && layer.GetType() == typeof(RenderLiveStatsLayer))) &&
                    layer.Renderer != null);
        }

        /// <summary>
        /// The layout is accepted only when all of these hold: exactly one controller in the
        /// hierarchy is enabled; no two controllers share a concrete type; there are at most four
        /// stats layers; no two layers share a concrete type; and no two enabled layers draw to the
        /// same Renderer. For example, a paper layer and a canvas layer both enabled on one
        /// renderer fail the last check.
        /// </summary>
        private static bool HasSupportedLayout(Card card)
        {
            if (card == null)
            {
                return false;
            }

            CardAnimationController[] anims = card.GetComponentsInChildren<CardAnimationController>(true);
            RenderStatsLayer[] layers = card.GetComponentsInChildren<RenderStatsLayer>(true);

            return anims.Count(anim => anim.enabled) == 1 &&
                   !anims.GroupBy(anim => anim.GetType()).Any(group => group.Count() > 1) &&
                   layers.Length <= 4 &&
                   !layers.GroupBy(layer => layer.GetType()).Any(group => group.Count() > 1) &&
                   !layers.Where(layer => layer.enabled && layer.Renderer != null)
                        .GroupBy(layer => layer.Renderer)
                        .Any(group => group.Count() > 1);
        }

        /// <summary>
        /// Acts as the gate for every change. The first failure suspends binding for good, drops
        /// any borrowed icons, and bumps the binding revision so readers see the change. Every
        /// later call returns false without rechecking.
        /// </summary>
        private bool CanChangeBinding()
        {
            if (bindingSuspended)
            {
                return false;
            }
            if (!TryGetMainRenderBinding(out _, out _) || !HasSupportedLayout(Card))
            {
                bindingSuspended = true;
                ClearBorrowedAbilityIcons();
                InvalidateRenderBinding();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares exact types, so a subclass other than these three is not treated as native and
        /// EnablePaperStatsLayer leaves it enabled.
        /// </summary>
        private static bool IsNativePaperLayer(RenderStatsLayer layer)
        {
            System.Type type = layer.GetType();
            return type == typeof(PaperRenderStatsLayer) ||
                   type == typeof(CanvasRenderStatsLayer) ||
                   type == typeof(RenderLiveStatsLayer);
        }

        /// <summary>
        /// A null layer cannot be enabled. A layer is blocked when another enabled layer draws to
        /// the same Renderer. The one exception is when both are native paper layers on the same
        /// object, which is the swap EnablePaperStatsLayer performs. Example: an enabled canvas
        /// layer does not block a paper layer on its object, but an enabled gravestone layer on
        /// that renderer does. The layer itself being enabled never blocks it.
        /// </summary>
        private bool CanEnableStatsLayer(RenderStatsLayer layer)
        {
            return layer != null && !GetComponentsInChildren<RenderStatsLayer>(true)
                .Any(other => other != layer && other.enabled && other.Renderer == layer.Renderer &&
                              (other.gameObject != layer.gameObject || !IsNativePaperLayer(other) || !IsNativePaperLayer(layer)));
        }

        /// <summary>
        /// Gravestones are never reported as flipped. For disks, the rotated right axis pointing
        /// downward (negative y) counts as flipped. Other models count any nonzero z component of
        /// the renderer's rotation quaternion.
        /// </summary>
        internal bool flipped
        {
            get
            {
                CardAnimationController anim = Anim;
                if (anim is GravestoneCardAnimationController)
                {
                    return false;
                }
                return anim is DiskCardAnimationController
                    ? (anim.cardRenderer.transform.localRotation * Vector3.right).y < 0f
                    : anim.cardRenderer.transform.localRotation.z != 0f;
            }
            // Only disabled controllers with a renderer other than the active one are changed; the
            // active model is left as it is. When a gravestone is active, the hidden models are
            // set to unflipped.
            set
            {
                CardAnimationController anim = Anim;
                bool hiddenFlipped = value && !(anim is GravestoneCardAnimationController);
                foreach (CardAnimationController current in anims)
                {
                    if (!current.enabled && current.cardRenderer != anim.cardRenderer)
                    {
                        current.SetCardRendererFlipped(hiddenFlipped);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the active controller only, but writes every controller, enabled or not.
        /// </summary>
        internal bool faceDown
        {
            get => Anim.FaceDown;
            set
            {
                foreach (CardAnimationController item in anims)
                {
                    item.FaceDown = value;
                }
                // The inactive model must be kept in the same hidden state, or its icons
                // become visible while the active model animates to face-down.
                if (renderedPaperAbilityLayer != null)
                {
                    // Rerun only when a borrowed paper layer is on show, since its visibility in
                    // UpdateAnim depends on FaceDown.
                    UpdateAnim(Anim);
                }
                // Face-down state also gates icon interaction, so borrowed icons are updated on
                // every change.
                ApplyBorrowedInteraction();
            }
        }

        /// <summary>
        /// Reported without the giant offset, so the value means the same for giant and normal
        /// models.
        /// </summary>
        internal float intendedRendererYPos
        {
            get
            {
                // Falls back to the first 3D controller when the active one is not 3D. If there is
                // no 3D controller at all, the value is 0.
                CardAnimationController3D anim3d = Anim as CardAnimationController3D
                    ?? GetAnim<CardAnimationController3D>(true);
                if (anim3d == null)
                {
                    return 0f;
                }

                // Example: a giant renderer stored at -0.42 gives -0.42 - (-0.52) = 0.1.
                return anim3d.intendedRendererYPos - GetGiantRendererYOffset(anim3d);
            }
            set
            {
                // Only disabled 3D controllers are moved, each with its own giant offset added
                // back. A normal one gets 0.1 and a giant one gets -0.42 for a value of 0.1.
                foreach (CardAnimationController anim in anims)
                {
                    if (!anim.enabled && anim is CardAnimationController3D anim3d)
                    {
                        anim3d.SetRendererYPos(value + GetGiantRendererYOffset(anim3d));
                    }
                }
            }
        }

        /// <summary>
        /// Added to a giant model's renderer position and multiplied into its scale when it
        /// activates. The y component is the offset that GetGiantRendererYOffset reports.
        /// </summary>
        private static readonly Vector3 GIANT_RENDERER_POSITION = new Vector3(-1.67f, -0.52f, 0f);
        private static readonly Vector3 GIANT_RENDERER_SCALE = new Vector3(4.4f, 2.1f, 1f);

        /// <summary>
        /// Multiplied into the renderer scale after ActivateAnim has reset it to one, so repeated
        /// switches do not compound.
        /// </summary>
        private static readonly Vector3 GRAVESTONE_RENDERER_SCALE = new Vector3(0.635f, 0.6350002f, 0.2000001f);

        private static readonly Vector3 DISK_RENDERER_SCALE = new Vector3(0.5263159f, 0.8000001f, 1f);
        /// <summary>
        /// Child object names under the disk layer whose renderers are switched off when the disk
        /// model is hidden and back on when it is shown.
        /// </summary>
        private static readonly string[] DISK_SPECIFIC_RENDERERS = { "Rails", "ScreenFront", "ScreenBack", "Bottom", "Top" };

        /// <summary>
        /// SetInfo also calls this, and the empty-list guard makes any later call do nothing. Only
        /// known controller types on this object are collected, and the first enabled one becomes
        /// active.
        /// </summary>
        private void Awake()
        {
            if (anims.Count == 0)
            {
                anims.AddRange(GetComponents<CardAnimationController>().Where(item => CardModelSelection.IsKnownController(item.GetType())));
                activeAnim = anims.FirstOrDefault(item => item.enabled);
                activeLayer = FindStatsLayer(activeAnim);
            }
        }

        /// <summary>
        /// Switches to the model that the new info resolves to, handling the previous model's
        /// wizard portrait and live paper layer first. It must run before the card's info is
        /// replaced, because Card.Info is read as the previous info.
        /// </summary>
        public void SetInfo(CardInfo info)
        {
            Awake();
            // Stops here for good once binding is suspended.
            if (!CanChangeBinding()) return;

            // Stays on the current model if the info does not resolve or the candidate's layer
            // cannot be enabled. The portrait and live-layer cleanup below still runs in that
            // case.
            CardAnimationController replacement = activeAnim;
            if (CardModelSelection.TryResolve(
                    info, this.PlayableCard != null, out Type controllerType, out _))
            {
                // AddAnim can return null (unknown type, suspended binding, or a branch that
                // cannot be prepared). A null candidate has no layer and is rejected by
                // CanEnableStatsLayer.
                CardAnimationController candidate = AddAnim(
                    controllerType,
                    null);
                if (CanEnableStatsLayer(FindStatsLayer(candidate)))
                {
                    replacement = candidate;
                }
            }

            // The portrait slot is looked up only when the card is on the board and actually
            // occupies its slot.
            WizardBattlePortraitSlot replacedPortraitSlot = null;
            if (PlayableCard is PlayableCard playableCard && playableCard.OnBoard &&
                playableCard.Slot.Card == playableCard)
            {
                replacedPortraitSlot = WizardPortraitSlotManager.Instance?.GetPortraitSlotForCardSlot(playableCard.Slot);

                if (Anim is WizardCardAnimationController previousWizard && previousWizard.WizardPortrait != null)
                {
                    // The portrait survives only when the same wizard controller stays active, the
                    // card name is unchanged, and the slot already holds a portrait for this card.
                    bool reusesPortrait =
                        replacement == previousWizard &&
                        Card.Info?.name == info.name &&
                        WizardBattlePortraitSlotPatches.HasPortraitFor(replacedPortraitSlot, playableCard);
                    if (!reusesPortrait)
                    {
                        // A portrait held by the slot is released through the slot; any other
                        // portrait is destroyed directly. The reference is then cleared so the
                        // spawn callback below sees none.
                        if (replacedPortraitSlot != null && replacedPortraitSlot.WizardPortrait == previousWizard.WizardPortrait)
                        {
                            WizardBattlePortraitSlotPatches.ReleasePortrait(replacedPortraitSlot);
                        }
                        else
                        {
                            WizardBattlePortraitSlotPatches.DestroyPortrait(previousWizard.WizardPortrait);
                        }
                        previousWizard.WizardPortrait = null;
                    }
                }
            }

            // A live-rendered paper layer is swapped back to a plain paper layer
            // unless the new card keeps the same animated portrait.
            if (Anim is PaperCardAnimationController &&
                StatsLayer is RenderLiveStatsLayer liveLayer)
            {
                CardInfo previousInfo = Card.Info;
                // Kept only when the new model is paper, the new info asks for the matching
                // animated appearance (giant or normal, following the layer), and the animated
                // portrait is unchanged.
                bool reusesLivePortrait =
                    replacement is PaperCardAnimationController &&
                    info.appearanceBehaviour.Contains(liveLayer.Giant
                        ? CardAppearanceBehaviour.Appearance.GiantAnimatedPortrait
                        : CardAppearanceBehaviour.Appearance.AnimatedPortrait) &&
                    previousInfo?.AnimatedPortrait == info.AnimatedPortrait;
                if (!reusesLivePortrait)
                {
                    // Captured before destroying the component, because the replacement
                    // PaperRenderStatsLayer receives these same values.
                    GameObject liveLayerObject = liveLayer.gameObject;
                    Renderer bendableRenderer = liveLayer.bendableCardRenderer;
                    bool bendable = liveLayer.bendable;
                    bool liveLayerEnabled = liveLayer.enabled;

                    liveLayer.enabled = false;
                    liveLayer.PreserveMaterialOnDestroy = true;
                    // Only material index 0 has its tiling offset reset to zero.
                    foreach (SetMaterialTiling tiling in liveLayer.GetComponentsInChildren<SetMaterialTiling>(true))
                    {
                        if (tiling.MaterialIndex == 0)
                        {
                            tiling.AdjustOffset(Vector2.zero);
                        }
                    }

                    System.Type appearanceType =
                        liveLayer.Giant ? typeof(GiantAnimatedPortrait) : typeof(AnimatedPortrait);
                    // Removes only the portrait component whose exact type matches the layer's
                    // giant flag.
                    AnimatedPortrait sourcePortrait = GetComponents<AnimatedPortrait>()
                        .FirstOrDefault(item => item.GetType() == appearanceType);
                    if (sourcePortrait != null)
                    {
                        UnityEngine.Object.DestroyImmediate(sourcePortrait);
                    }
                    CardRenderInfo renderInfo = Card.RenderInfo;
                    // Each render-info setting is reset only when it still holds the value the
                    // previous animated portrait produced, so other overrides are kept.
                    if (previousInfo != null && renderInfo.prefabPortrait == previousInfo.AnimatedPortrait)
                    {
                        renderInfo.prefabPortrait = null;
                        renderInfo.hidePortrait = false;
                    }
                    if (liveLayer.Giant)
                    {
                        if (renderInfo.baseTextureOverride == ResourceBank.Get<Texture>("Art/Cards/card_empty_giant"))
                        {
                            renderInfo.baseTextureOverride = null;
                        }
                        if (renderInfo.defaultAbilitiesOffset == new Vector2(0f, -0.034f))
                        {
                            renderInfo.defaultAbilitiesOffset = Vector2.zero;
                        }
                    }
                    UnityEngine.Object.DestroyImmediate(liveLayer);

                    // Added to the same object with the saved bendable settings and the same
                    // enabled state, so the paper controller again finds a plain paper layer.
                    PaperRenderStatsLayer restoredLayer = liveLayerObject.AddComponent<PaperRenderStatsLayer>();
                    restoredLayer.bendableCardRenderer = bendableRenderer;
                    restoredLayer.bendable = bendable;
                    restoredLayer.enabled = liveLayerEnabled;
                }
            }

            // The callback runs after activation and spawns a portrait only when a slot was found,
            // the new model is a wizard with no portrait, and the card is alive. It also runs when
            // the replacement was already active.
            ActivateAnim(replacement, x =>
            {
                if (replacedPortraitSlot != null &&
                    x is WizardCardAnimationController wizard &&
                    wizard.WizardPortrait == null &&
                    PlayableCard is PlayableCard activePlayableCard &&
                    !activePlayableCard.Dead)
                {
                    WizardBattlePortraitSlotPatches.SpawnPortraitImmediately(replacedPortraitSlot, activePlayableCard, info);
                }
            });
        }

        // Keep this API in sync with CardAnimationController3D.
        public T SetAnim<T>(Action<T> action = null, bool includeDerivedTypes = false) where T : CardAnimationController3D
        {
            // The as-cast gives null when the returned controller is not a T, for example when
            // ActivateAnim kept the current model.
            return SetAnim(typeof(T), x => action?.Invoke(x as T), includeDerivedTypes) as T;
        }

        public CardAnimationController SetAnim(Type type, Action<CardAnimationController> action = null, bool includeDerivedTypes = false)
        {
            // When AddAnim returns null, ActivateAnim keeps the current model and returns it.
            return ActivateAnim(AddAnim(type, null, includeDerivedTypes), action);
        }

        /// <summary>
        /// A replacement whose layer cannot be enabled, including a null one, leaves everything
        /// unchanged and returns the current controller.
        /// </summary>
        private CardAnimationController ActivateAnim(CardAnimationController replacement, Action<CardAnimationController> action)
        {
            if (!CanEnableStatsLayer(FindStatsLayer(replacement)))
            {
                return activeAnim;
            }

            // An already active replacement only gets the caller's callback. It skips the
            // renderer, animator, face-down and Y setup below.
            if (replacement.enabled)
            {
                action?.Invoke(replacement);
                return replacement;
            }

            CardAnimationController prevAnim = activeAnim;
            // The normalized Y from the current model plus the replacement's own offset. Example:
            // normalized 0.1 gives 0.1 for a normal model and 0.1 + (-0.52) = -0.42 for a giant.
            float intendedRendererYPos = this.intendedRendererYPos + GetGiantRendererYOffset(replacement);

            // Leaving a disk model: its disk-only parts are switched off, using the first disk
            // layer found in the hierarchy.
            if (prevAnim is DiskCardAnimationController)
            {
                DiskRenderStatsLayer oldDiskLayer = GetComponentInChildren<DiskRenderStatsLayer>(true);
                for (int j = 0; j < oldDiskLayer.transform.childCount; ++j)
                {
                    Transform child = oldDiskLayer.transform.GetChild(j);
                    if (DISK_SPECIFIC_RENDERERS.Contains(child.name))
                    {
                        Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                        for (int k = 0; k < renderers.Length; ++k)
                        {
                            renderers[k].forceRenderingOff = true;
                        }
                    }
                }
            }

            // The replacement starts from the previous renderer position with any giant shift
            // removed. Example: a giant at (-1.67, -0.42, 0) gives (0, 0.1, 0); a giant
            // replacement adds the shift back in its branch.
            Vector3 rendererPos = prevAnim != null ? prevAnim.cardRenderer.transform.localPosition : Vector3.zero;
            if (prevAnim is GiantCardAnimationController || prevAnim is GiantGravestoneCardAnimationController || prevAnim is GiantDiskCardAnimationController || prevAnim is GiantWizardCardAnimationController)
            {
                rendererPos -= GIANT_RENDERER_POSITION;
            }
            replacement.cardRenderer.transform.localPosition = rendererPos;
            // Scale starts from one, so each branch's scale multiplications do not stack on a
            // previous model's scale.
            replacement.cardRenderer.transform.localScale = Vector3.one;

            if (replacement is PaperCardAnimationController paper)
            {
                PaperRenderStatsLayer paperLayer = FindStatsLayer(replacement) as PaperRenderStatsLayer;
                // Turns off any other native paper layer on that object, such as a canvas layer,
                // and turns on the paper layer.
                EnablePaperStatsLayer(paperLayer);

                Card.abilityIcons = paper.cardRenderer.GetComponentInChildren<CardAbilityIcons>(true);
                Card.statIcons = paper.cardRenderer.GetComponentInChildren<CardStatIcons>(true);
                Card.defaultCardback = Resources.Load<Texture>("Art/Cards/card_back");
                GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animation/Cards/PaperCards/Card");
                this.GetComponent<Animator>().enabled = true;
                this.GetComponent<AudioKeyframeEvents>().enabled = true;
                TableAnimationKeyframeEvents tableEvents = GetComponent<TableAnimationKeyframeEvents>();
                if (tableEvents != null)
                {
                    // Table keyframe events are enabled only for the giant model and disabled for
                    // normal paper.
                    tableEvents.enabled = paper is GiantCardAnimationController;
                }
                if (paper is GiantCardAnimationController)
                {
                    paper.cardRenderer.transform.localPosition += GIANT_RENDERER_POSITION;
                    paper.cardRenderer.transform.localScale = Vector3.Scale(paper.cardRenderer.transform.localScale, GIANT_RENDERER_SCALE);
                    // Giant paper replaces the animator controller loaded just above.
                    GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animation/Cards/PaperCards/Card_Giant");
                }
                // The flag is cleared even when the animator is inactive and no rebind happens.
                if (paperEffectsNeedRebind)
                {
                    paperEffectsNeedRebind = false;
                    // Rebind the animator to the newly added paper effects while keeping the renderer transform.
                    Animator animator = GetComponent<Animator>();
                    if (animator.isActiveAndEnabled)
                    {
                        // Rebind can reset the renderer transform to its animated defaults, so
                        // position, rotation and scale are saved and restored around it.
                        Transform meshTransform = paper.cardRenderer.transform;
                        Vector3 prevPos = meshTransform.localPosition;
                        Quaternion prevRot = meshTransform.localRotation;
                        Vector3 prevScale = meshTransform.localScale;

                        animator.Rebind();

                        meshTransform.localPosition = prevPos;
                        meshTransform.localRotation = prevRot;
                        meshTransform.localScale = prevScale;
                    }
                }
                if (SelectableCard != null)
                {
                    SelectableCard.animationParent = paper.cardRenderer.transform;
                    SelectableCard.localRotationOffset = Vector3.zero;
                    // Takes the first child of the card root that has a ParticleSystem, and only
                    // when none is set; an existing value ends the loop at once.
                    for (int i = 0; i < transform.childCount && SelectableCard.dustParticles == null; ++i)
                    {
                        Transform child = transform.GetChild(i);
                        SelectableCard.dustParticles = child.GetComponent<ParticleSystem>(); // This logic might be unnecessary, but it's present in SelectableCard
                    }
                }

            }
            else if (replacement is GravestoneCardAnimationController gravestone)
            {
                gravestone.cardRenderer.transform.localScale = Vector3.Scale(
                        gravestone.cardRenderer.transform.localScale,
                        GRAVESTONE_RENDERER_SCALE);

                // On the gravestone renderer, only the gravestone layer stays enabled; every other
                // layer on that Renderer is turned off.
                RenderStatsLayer newAnimLayer = FindStatsLayer(replacement);
                RenderStatsLayer[] oldLayers = GetComponentsInChildren<RenderStatsLayer>(true);
                for (int i = 0; i < oldLayers.Length; i++)
                {
                    RenderStatsLayer oldLayer = oldLayers[i];
                    if (oldLayer.Renderer == newAnimLayer.Renderer)
                    {
                        oldLayer.enabled = (oldLayer == newAnimLayer);
                    }
                }

                // Ability icons are searched from the renderer's parent, and the gravestone has no
                // stat icons or default card back.
                Card.abilityIcons = gravestone.cardRenderer.transform.parent.GetComponentInChildren<CardAbilityIcons>(true);
                Card.statIcons = null;
                Card.defaultCardback = null;
                GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animation/Cards/GravestoneCard/GravestoneCardAnim");
                this.GetComponent<Animator>().enabled = true;
                AudioKeyframeEvents audioEvents = this.GetComponent<AudioKeyframeEvents>();
                if (audioEvents != null)
                {
                    audioEvents.enabled = false;
                }
                TableAnimationKeyframeEvents tableEvents = GetComponent<TableAnimationKeyframeEvents>();
                if (tableEvents != null)
                {
                    tableEvents.enabled = gravestone is GiantGravestoneCardAnimationController;
                }
                if (gravestone is GiantGravestoneCardAnimationController)
                {
                    gravestone.cardRenderer.transform.localPosition += GIANT_RENDERER_POSITION;
                    gravestone.cardRenderer.transform.localScale = Vector3.Scale(gravestone.cardRenderer.transform.localScale, GIANT_RENDERER_SCALE);
                }

                if (SelectableCard != null)
                {
                    // Animation runs on the renderer's grandparent rather than the renderer
                    // itself.
                    SelectableCard.animationParent = gravestone.cardRenderer.transform.parent.parent;
                    SelectableCard.localRotationOffset = Vector3.zero;
                    // Unless the config keeps paper dust particles, the gravestone has no dust
                    // particles.
                    if (!Plugin.Config.UsingPaperDustParticles)
                    {
                        SelectableCard.dustParticles = null; // set this to null if we are not using paper but are using gravestone card backing
                    }
                }
            }
            else if (replacement is DiskCardAnimationController disk)
            {
                disk.cardRenderer.transform.localScale = Vector3.Scale(
                        disk.cardRenderer.transform.localScale,
                        DISK_RENDERER_SCALE);

                // Same exclusive enabling as the gravestone branch: only the disk layer stays
                // enabled on its renderer.
                RenderStatsLayer newAnimLayer = FindStatsLayer(replacement);
                RenderStatsLayer[] oldLayers = GetComponentsInChildren<RenderStatsLayer>(true);
                for (int i = 0; i < oldLayers.Length; i++)
                {
                    RenderStatsLayer oldLayer = oldLayers[i];
                    if (oldLayer.Renderer == newAnimLayer.Renderer)
                    {
                        oldLayer.enabled = (oldLayer == newAnimLayer);
                    }
                }

                // Reverses the hiding done when a disk model was left or first created, so the
                // disk-only parts draw again.
                for (int i = 0; i < newAnimLayer.transform.childCount; ++i)
                {
                    Transform child = newAnimLayer.transform.GetChild(i);
                    if (DISK_SPECIFIC_RENDERERS.Contains(child.name))
                    {
                        Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                        for (int j = 0; j < renderers.Length; ++j)
                        {
                            renderers[j].forceRenderingOff = false;
                        }
                    }
                }

                Card.abilityIcons = disk.cardRenderer.GetComponentInChildren<CardAbilityIcons>(true);
                Card.statIcons = disk.cardRenderer.GetComponentInChildren<CardStatIcons>(true);
                Card.defaultCardback = null;
                // The disk model runs without the card Animator and audio keyframe events.
                Animator diskAnimator = this.GetComponent<Animator>();
                if (diskAnimator != null)
                {
                    diskAnimator.enabled = false;
                }
                AudioKeyframeEvents audioEvents = this.GetComponent<AudioKeyframeEvents>();
                if (audioEvents != null)
                {
                    audioEvents.enabled = false;
                }
                TableAnimationKeyframeEvents tableEvents = GetComponent<TableAnimationKeyframeEvents>();
                if (tableEvents != null)
                {
                    tableEvents.enabled = disk is GiantDiskCardAnimationController;
                }
                if (disk is GiantDiskCardAnimationController)
                {
                    disk.cardRenderer.transform.localPosition += GIANT_RENDERER_POSITION;
                    disk.cardRenderer.transform.localScale = Vector3.Scale(disk.cardRenderer.transform.localScale, GIANT_RENDERER_SCALE);
                }

                if (SelectableCard != null)
                {
                    SelectableCard.animationParent = disk.cardRenderer.transform;
                    // Rotation offset of (0, -180, 90).
                    SelectableCard.localRotationOffset = Vector3.down*180f + Vector3.forward*90f;
                    if (!Plugin.Config.UsingPaperDustParticles)
                    {
                        SelectableCard.dustParticles = null; //set this to null if we are not using paper but are using disk card backing
                    }
                }
            }
            else if (replacement is WizardCardAnimationController wizard)
            {
                // For a wizard this finds the canvas layer, which is a paper layer subclass, so
                // EnablePaperStatsLayer swaps it in place of the paper layer.
                PaperRenderStatsLayer paperLayer = FindStatsLayer(replacement) as PaperRenderStatsLayer;
                EnablePaperStatsLayer(paperLayer);

                Card.abilityIcons = wizard.cardRenderer.GetComponentInChildren<CardAbilityIcons>(true);
                Card.statIcons = wizard.cardRenderer.GetComponentInChildren<CardStatIcons>(true);
                Card.defaultCardback = Resources.Load<Texture>("Art/Cards/card_back");
                GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animation/Cards/PaperCards/Card");
                this.GetComponent<Animator>().enabled = true;
                this.GetComponent<AudioKeyframeEvents>().enabled = true;
                TableAnimationKeyframeEvents tableEvents = GetComponent<TableAnimationKeyframeEvents>();
                if (tableEvents != null)
                {
                    tableEvents.enabled = wizard is GiantWizardCardAnimationController;
                }
                if (wizard is GiantWizardCardAnimationController)
                {
                    wizard.cardRenderer.transform.localPosition += GIANT_RENDERER_POSITION;
                    wizard.cardRenderer.transform.localScale = Vector3.Scale(wizard.cardRenderer.transform.localScale, GIANT_RENDERER_SCALE);
                    GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animation/Cards/PaperCards/Card_Giant");
                }
                if (SelectableCard != null)
                {
                    SelectableCard.animationParent = wizard.cardRenderer.transform;
                    SelectableCard.localRotationOffset = Vector3.zero;
                    for (int i = 0; i < transform.childCount && SelectableCard.dustParticles == null; ++i)
                    {
                        Transform child = transform.GetChild(i);
                        SelectableCard.dustParticles = child.GetComponent<ParticleSystem>(); //This logic might be unnecessary, but it's present in SelectableCard
                    }
                }
            }

            // Borrowed icons belong to the old model, so they are cleared before it is disabled.
            if (activeAnim != null)
            {
                ClearBorrowedAbilityIcons();
                activeAnim.enabled = false;
            }
            activeAnim = replacement;
            replacement.enabled = true;
            activeLayer = FindStatsLayer(replacement);
            InvalidateRenderBinding();
            // The new model starts without a shown borrowed layer; ShowPaperAbilityLayer must be
            // called again.
            renderedPaperAbilityLayer = null;
            // Hides every other paper, wizard and gravestone renderer now that the new controller
            // is active.
            UpdateAnim(replacement);
            // Appended after the caller's callback. It replays the face-down pose instantly and
            // puts the renderer at the computed Y, both through SetRendererYPos and directly on
            // localPosition.
            action += x =>
            {
                x.PlayFaceDownAnimation(x.FaceDown, true);
                if (x is CardAnimationController3D r3d)
                {
                    r3d.SetRendererYPos(intendedRendererYPos);
                    r3d.cardRenderer.transform.localPosition = new Vector3(r3d.cardRenderer.transform.localPosition.x, intendedRendererYPos, r3d.cardRenderer.transform.localPosition.z);
                }
            };
            action.Invoke(replacement);
            return replacement;
        }
        // Keep this API in sync with CardAnimationController3D.
        public T AddAnim<T>(bool includeDerivedTypes = false, Action<T> action = null) where T : CardAnimationController3D
        {
            // The as-cast gives null when nothing could be added or the result is not a T.
            return AddAnim(typeof(T), x => action?.Invoke(x as T), includeDerivedTypes) as T;
        }

        // Some mods may have added additional animation controllers from other games, but the "addAnim"ed anim should always be the same type as the initial "set"ed.
        // Therefore, look for and add new animations if possible, and only if you can't find any appropriate ones, create a new one ourselves.
        public CardAnimationController AddAnim(Type type, Action<CardAnimationController> action = null, bool includeDerivedTypes = false)
        {
            // An unknown type or suspended binding adds nothing and skips the callback.
            if (!CardModelSelection.IsKnownController(type) || !CanChangeBinding())
            {
                return null;
            }

            // An existing controller is returned after the callback, with no flip, face-down or Y
            // syncing.
            CardAnimationController anim = GetAnim(type, includeDerivedTypes);
            if (anim != null)
            {
                action?.Invoke(anim);
                return anim;
            }

            // Refuses when the hierarchy already has this exact type, there are too many layers,
            // or the branch prefab is unusable.
            if (!CanPrepareBranch(type))
            {
                return null;
            }

            // Add the desired anim, and animate it however the caller wants
            CardAnimationController newAnim = gameObject.AddComponent(type) as CardAnimationController;
            // Disabled at once so the new component never counts as a second enabled controller.
            newAnim.enabled = false;

            if (newAnim is PaperCardAnimationController newPaper)
            {
                // A subtype, or a second paper controller, copies from the existing base paper
                // controller. If none exists, it is created first by recursion. Example: a giant
                // paper model on a card with no paper model builds the paper branch, then copies
                // its fields. Giant models also need table keyframe events.
                if (anims.Exists(x => x is PaperCardAnimationController) || type != typeof(PaperCardAnimationController))
                {
                    anim = anims.FirstOrDefault(x => x is PaperCardAnimationController) ?? AddAnim<PaperCardAnimationController>();
                    if (newAnim is GiantCardAnimationController)
                        if (!GetComponent<TableAnimationKeyframeEvents>())
                            gameObject.AddComponent<TableAnimationKeyframeEvents>();
                }
                else // Loot pouch compatibility. Loot pouch uses a wizard and adds a paper card. We replace it before we have created the paper card for this card. To not create unecessary duplicate objects (losing in another case) convert the Loot pouch wizard card into a paper card.
                {
                    // Changes an existing wizard model into a paper model that shares the wizard's
                    // renderer. Markers come from the wizard or are cloned from the playable-card
                    // prefab. A disabled paper layer is added beside the canvas layer, and the
                    // animator is rebound at the next paper activation. anim stays null here, so
                    // nothing is copied over these fields.
                    if (PlayableCard != null && GetAnim<WizardCardAnimationController>(true) is WizardCardAnimationController existingWizardAnim)
                    {
                        PaperCardAnimationController replacementPaperAnim =
                            Resources.Load<GameObject>("Prefabs/Cards/PlayableCard").GetComponent<PaperCardAnimationController>();
                        newPaper.cardRenderer = existingWizardAnim.cardRenderer;
                        newPaper.sacrificeMarker = existingWizardAnim.sacrificeMarker != null
                            ? existingWizardAnim.sacrificeMarker
                            : GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                  replacementPaperAnim.sacrificeMarker);
                        newPaper.sacrificeHoveringMarker = existingWizardAnim.sacrificeHoveringMarker != null
                            ? existingWizardAnim.sacrificeHoveringMarker
                            : GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                  replacementPaperAnim.sacrificeHoveringMarker);
                        newPaper.damageMarks = GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                                   replacementPaperAnim.damageMarks);
                        newPaper.damageParticles = GetOrAddPaperEffect(newPaper.damageMarks.transform,
                                                                       replacementPaperAnim.damageParticles);
                        newPaper.deathParticles = GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                                      replacementPaperAnim.deathParticles);
                        newPaper.dustParticles = GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                                     replacementPaperAnim.dustParticles);
                        newPaper.bloodCostParticles = GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                                          replacementPaperAnim.bloodCostParticles);
                        newPaper.fishHookMarker = GetOrAddPaperEffect(existingWizardAnim.cardRenderer.transform,
                                                                      replacementPaperAnim.fishHookMarker);
                        AddPaperStatsLayer<PaperRenderStatsLayer>(GetComponentInChildren<CanvasRenderStatsLayer>(true));
                        paperEffectsNeedRebind = true;
                    }
                    else
                    {
                        // A fresh prefab instance serves as both the asset source and the template
                        // for the field copy. Its children move under this card, and its first
                        // non-canvas paper layer is disabled first. The emptied instance is
                        // destroyed with Destroy, which waits until the end of the frame, so the
                        // copy below can still read it.
                        anim = Instantiate(Resources.Load<GameObject>(this.PlayableCard == null ? "Prefabs/Cards/SelectableCard" : "Prefabs/Cards/PlayableCard").GetComponent<CardAnimationController>()); // Retrieves assets appropriate for this card. It is a fresh prefab that may as well be assigned to anim.

                        anim.GetComponentsInChildren<PaperRenderStatsLayer>(true).FirstOrDefault(x => !(x is CanvasRenderStatsLayer)).enabled = false;
                        while (anim.transform.childCount > 0)
                        {
                            anim.transform.GetChild(0).SetParent(this.transform, false);
                        }

                        if (GetComponent<Animator>() == null)
                        {
                            gameObject.AddComponent<Animator>();
                        }
                        if (GetComponent<AudioKeyframeEvents>() == null)
                        {
                            // Alternative to adding the component to the game assets given that I don't have those yet.
                            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(anim.GetComponent<AudioKeyframeEvents>()), gameObject.AddComponent<AudioKeyframeEvents>());
                        }
                        Destroy(anim.gameObject);
                    }
                }
            }
            else if (newAnim is GravestoneCardAnimationController newGravestone)
            {
                // Same pattern as paper: a subtype or a second gravestone copies the base
                // gravestone controller, and the base branch is built from the matching gravestone
                // prefab.
                if (anims.Exists(x => x is GravestoneCardAnimationController) || type != typeof(GravestoneCardAnimationController))
                {
                    anim = anims.FirstOrDefault(x => x is GravestoneCardAnimationController) ?? AddAnim<GravestoneCardAnimationController>();
                    if (newGravestone is GiantGravestoneCardAnimationController)
                        if (!GetComponent<TableAnimationKeyframeEvents>())
                            gameObject.AddComponent<TableAnimationKeyframeEvents>();

                }
                else
                {
                    anim = Instantiate(Resources.Load<GameObject>(this.PlayableCard == null ? "Prefabs/Cards/SelectableCard_Grimora" : "Prefabs/Cards/PlayableCard_Grimora").GetComponent<CardAnimationController>());
                    anim.GetComponentInChildren<GravestoneRenderStatsLayer>(true).enabled = false;
                    while (anim.transform.childCount > 0)
                    {
                        anim.transform.GetChild(0).SetParent(this.transform, false);
                    }
                    if (GetComponent<Animator>() == null)
                    {
                        gameObject.AddComponent<Animator>();
                    }
                    Destroy(anim.gameObject);
                }
            }
            else if (newAnim is DiskCardAnimationController newDisk)
            {
                if (anims.Exists(x => x is DiskCardAnimationController) || type != typeof(DiskCardAnimationController))
                {
                    anim = anims.FirstOrDefault(x => x is DiskCardAnimationController) ?? AddAnim<DiskCardAnimationController>();
                    if (newDisk is GiantDiskCardAnimationController)
                        if (!GetComponent<TableAnimationKeyframeEvents>())
                            gameObject.AddComponent<TableAnimationKeyframeEvents>();
                }
                else
                {
                    // Same pattern for disks. After the children move over, the conduit icon is
                    // linked to this card and the disk-only parts are hidden until a disk model
                    // activates.
                    anim = Instantiate(Resources.Load<GameObject>(this.PlayableCard == null ? "Prefabs/Cards/SelectableCard_Part3" : "Prefabs/Cards/PlayableCard_Part3").GetComponent<CardAnimationController>());
                    anim.GetComponentInChildren<DiskRenderStatsLayer>(true).enabled = false;
                    while (anim.transform.childCount > 0)
                    {
                        anim.transform.GetChild(0).SetParent(this.transform, false);
                    }
                    Destroy(anim.gameObject);

                    DiskRenderStatsLayer disk = GetComponentInChildren<DiskRenderStatsLayer>(true);
                    if (disk.conduitParent.TryGetComponent(out DiskCardConduitIcon diskConduitIcon))
                    {
                        diskConduitIcon.card = PlayableCard;
                    }

                    for (int i = 0; i < disk.transform.childCount; i++)
                    {
                        Transform child = disk.transform.GetChild(i);
                        if (DISK_SPECIFIC_RENDERERS.Contains(child.name))
                        {
                            Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                            foreach (Renderer r in renderers)
                                r.forceRenderingOff = true;
                        }
                    }
                }
            }
            else if (newAnim is WizardCardAnimationController newWizard)
            {
                // A subtype copies the existing wizard controller, which is created first if
                // missing.
                if (anims.Exists(x => x is WizardCardAnimationController) || type != typeof(WizardCardAnimationController))
                {
                    anim = anims.FirstOrDefault(x => x is WizardCardAnimationController) ?? AddAnim<WizardCardAnimationController>();
                    if (newWizard is GiantWizardCardAnimationController)
                        if (!GetComponent<TableAnimationKeyframeEvents>())
                            gameObject.AddComponent<TableAnimationKeyframeEvents>();
                }
                else //Loot pouch compatibility. A paper card was added here but removed and will be replaced with wizard. Add required components.
                {
                        // The wizard reuses the paper model as its template. When no canvas layer
                        // exists, one is added, disabled, beside the paper layer with the same
                        // bendable settings.
                        anim = AddAnim<PaperCardAnimationController>();
                        if (GetComponentInChildren<CanvasRenderStatsLayer>(true) == null && anim.StatsLayer is PaperRenderStatsLayer oldPaperLayer)
                        {
                            AddPaperStatsLayer<CanvasRenderStatsLayer>(oldPaperLayer);
                        }
                }
            }
            if (anim != null)
            {
                // Copies the template's serialized field values into the new controller.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(anim), newAnim);
            }
            anims.Add(newAnim);
            newAnim.enabled = false;
            // Reruns hiding with the active model, so the new controller's renderer is hidden
            // unless it shares the active renderer.
            UpdateAnim(Anim);
            if (newAnim.cardRenderer != Anim.cardRenderer)
            {
                // The new model takes the active model's flip, face-down and normalized Y state,
                // adjusted by its own giant offset.
                newAnim.SetCardRendererFlipped(flipped);
            }
            newAnim.FaceDown = Anim.FaceDown;
            if (newAnim is CardAnimationController3D r3d)
            {
                r3d.SetRendererYPos(intendedRendererYPos + GetGiantRendererYOffset(newAnim));
            }
            if (action != null) action(newAnim);
            return newAnim;
        }

        /// <summary>
        /// Decides before anything is added whether a branch of this type can be built. Any
        /// concrete type that already exists in the hierarchy, even outside anims, is refused.
        /// </summary>
        private bool CanPrepareBranch(Type type)
        {
            if (GetComponentsInChildren<CardAnimationController>(true)
                .Any(anim => anim.GetType() == type))
            {
                return false;
            }

            // Types not under paper, wizard or gravestone fall into the disk group.
            Type group =
                typeof(PaperCardAnimationController).IsAssignableFrom(type) ? typeof(PaperCardAnimationController) :
                typeof(WizardCardAnimationController).IsAssignableFrom(type) ? typeof(WizardCardAnimationController) :
                typeof(GravestoneCardAnimationController).IsAssignableFrom(type) ? typeof(GravestoneCardAnimationController) :
                typeof(DiskCardAnimationController);
            // A controller of the group already exists, so a subtype only copies it and needs no
            // new layers.
            if (GetAnim(group, true) != null)
            {
                return true;
            }

            RenderStatsLayer[] existingLayers = GetComponentsInChildren<RenderStatsLayer>(true);
            bool isWizardBranch = group == typeof(WizardCardAnimationController);
            bool isPaperBranch = group == typeof(PaperCardAnimationController);
            bool needsPaper = isPaperBranch || (
                isWizardBranch && GetAnim<PaperCardAnimationController>(true) == null);
            Type layerType =
                isWizardBranch ? typeof(CanvasRenderStatsLayer) :
                isPaperBranch ? typeof(PaperRenderStatsLayer) :
                group == typeof(GravestoneCardAnimationController) ? typeof(GravestoneRenderStatsLayer) :
                typeof(DiskRenderStatsLayer);
            // A wizard without a paper model needs two new layers, paper and canvas; every other
            // branch needs one. Example: with three layers present, 3 + 2 = 5 exceeds four and is
            // refused.
            int requiredLayers = isWizardBranch && needsPaper ? 2 : 1;

            // Also refused when a layer of the needed type, or a paper or live layer that the
            // branch would add, already exists, since that would give two layers of one type.
            if (existingLayers.Length + requiredLayers > 4 || existingLayers.Any(layer =>
                    layer.GetType() == layerType ||
                    (needsPaper && (layer.GetType() == typeof(PaperRenderStatsLayer) ||
                                    layer.GetType() == typeof(RenderLiveStatsLayer)))))
            {
                return false;
            }

            // With a paper model present, a wizard only needs a canvas layer, so no prefab is
            // checked.
            if (isWizardBranch && GetAnim<PaperCardAnimationController>(true) != null)
            {
                return true;
            }

            // A wizard branch builds from the paper prefab. Building paper while a wizard exists
            // also needs its canvas layer to be present already.
            Type source = isWizardBranch ? typeof(PaperCardAnimationController) : group;
            GameObject prefab = CardModelSelection.GetBranchPrefab(source, PlayableCard != null);
            return prefab != null && prefab.TryGetComponent(out CardAnimationController sourceAnim) &&
                   FindStatsLayer(sourceAnim) != null &&
                   (!isPaperBranch || GetAnim<WizardCardAnimationController>(true) == null ||
                    GetComponentInChildren<CanvasRenderStatsLayer>(true) != null);
        }

        /// <summary>
        /// Shows the layer only when it is the current borrowed layer, it is enabled, it is not
        /// already shown, and a gravestone or disk model is active.
        /// </summary>
        internal void ShowPaperAbilityLayer(PaperRenderStatsLayer layer)
        {
            CardAnimationController anim = Anim;
            if (layer.enabled && ReferenceEquals(layer, borrowedAbilityLayer) && !ReferenceEquals(layer, renderedPaperAbilityLayer) &&
                anim is GravestoneCardAnimationController or DiskCardAnimationController)
            {
                renderedPaperAbilityLayer = layer;
                UpdateAnim(anim);
            }
        }

        internal bool UsesBorrowedPaperIcons =>
            !bindingSuspended && (Anim is GravestoneCardAnimationController or DiskCardAnimationController);

        /// <summary>
        /// Clears borrowing when neither group is wanted, when the active model is not a gravestone
        /// or disk, or when binding is suspended.
        /// </summary>
        internal void SetBorrowedAbilityUsage(bool merge, bool totem)
        {
            if ((!merge && !totem) || !UsesBorrowedPaperIcons || !CanChangeBinding())
            {
                ClearBorrowedAbilityIcons();
                return;
            }

            // A still-valid borrowed source is reused; otherwise a source is chosen again.
            if (borrowedAbilityLayer == null || !borrowedAbilityLayer.enabled || borrowedAbilityIcons == null)
            {
                ClearBorrowedAbilityIcons();
                CardAnimationController paperSource = GetAnim<PaperCardAnimationController>(true);
                PaperRenderStatsLayer layer = FindStatsLayer(paperSource) as PaperRenderStatsLayer;
                // Preference order: an enabled paper layer, then an enabled wizard canvas layer,
                // then a newly built paper model if no paper layer exists. A disabled paper layer
                // with no enabled canvas is kept and enabled below.
                if (layer == null || !layer.enabled)
                {
                    WizardCardAnimationController wizardSource = GetAnim<WizardCardAnimationController>(true);
                    if (FindStatsLayer(wizardSource) is CanvasRenderStatsLayer canvasLayer && canvasLayer.enabled)
                    {
                        paperSource = wizardSource;
                        layer = canvasLayer;
                    }
                    else if (layer == null)
                    {
                        paperSource = AddAnim<PaperCardAnimationController>(true);
                        layer = FindStatsLayer(paperSource) as PaperRenderStatsLayer;
                    }
                }
                CardAbilityIcons icons = layer != null
                    ? paperSource.cardRenderer.GetComponentInChildren<CardAbilityIcons>(true) : null;
                // When no icons are found or the layer cannot be enabled, the method returns.
                // Borrowing stays cleared, because it was cleared above.
                if (icons == null || !CanEnableStatsLayer(layer))
                {
                    return;
                }

                borrowedAbilityLayer = layer;
                borrowedAbilityIcons = icons;
                borrowedAbilityModel = paperSource.cardRenderer.transform;
                EnablePaperStatsLayer(layer);
                // Bumped even when EnablePaperStatsLayer already bumped it, so the surface is
                // redrawn for the new borrower.
                InvalidatePaperSurface(layer);
            }

            // The flags are updated on every call, even when the source is reused.
            borrowingMergeIcons = merge;
            borrowingTotemIcons = totem;
            ApplyBorrowedInteraction();
        }

        internal bool TryGetBorrowedAbilityIcons(out PaperRenderStatsLayer layer, out CardAbilityIcons icons)
        {
            // Both outs are filled even when the result is false.
            layer = borrowedAbilityLayer;
            icons = borrowedAbilityIcons;
            return UsesBorrowedPaperIcons && layer != null && layer.enabled && icons != null;
        }

        internal void SetBorrowedInteraction(CardAbilityIcons icons, bool enabled)
        {
            // Acts only for the card's current ability icons; calls for any other icons are
            // ignored.
            if (Card != null && icons == Card.AbilityIcons)
            {
                abilityInteractionEnabled = enabled;
                ApplyBorrowedInteraction();
            }
        }

        internal void ApplyBorrowedInteraction()
        {
            if (borrowedAbilityIcons != null)
            {
                // Borrowed icons are interactive only when the active model is face up and the
                // caller allows it. Each group also needs its borrowing flag.
                bool enabled = activeAnim != null && !activeAnim.FaceDown && abilityInteractionEnabled;
                SetIconInteraction(borrowedAbilityIcons.mergeIcons, enabled && borrowingMergeIcons);
                SetIconInteraction(borrowedAbilityIcons.totemIcons, enabled && borrowingTotemIcons);
                SetIconInteraction(borrowedAbilityIcons.emissiveTotemIcons, enabled && borrowingTotemIcons);
            }
        }

        private static void SetIconInteraction(IEnumerable<AbilityIconInteractable> icons, bool enabled)
        {
            // A null list counts as empty, null entries are skipped, and icons without an assigned
            // ability stay disabled.
            foreach (AbilityIconInteractable icon in icons ?? Array.Empty<AbilityIconInteractable>())
            {
                if (icon != null)
                {
                    icon.SetEnabled(enabled && icon.AbilityAssigned);
                }
            }
        }

        private void ClearBorrowedAbilityIcons()
        {
            // The flags are cleared and applied before the references are dropped, so the old
            // icons get disabled.
            borrowingMergeIcons = false;
            borrowingTotemIcons = false;
            ApplyBorrowedInteraction();
            if (borrowedAbilityLayer != null)
            {
                InvalidatePaperSurface(borrowedAbilityLayer);
            }
            borrowedAbilityLayer = null;
            borrowedAbilityIcons = null;
            borrowedAbilityModel = null;
            // A layer still on show is hidden again through UpdateAnim, but only when a controller
            // is active.
            if (renderedPaperAbilityLayer != null && activeAnim != null)
            {
                renderedPaperAbilityLayer = null;
                UpdateAnim(activeAnim);
            }
        }

        /// <summary>
        /// Turns on one native paper layer and turns off the others on its own object; other
        /// objects are untouched. The surface revision goes up only when something changed.
        /// Example: canvas enabled, paper disabled, and enabling paper disables the canvas, turning
        /// revision 1 into 2; a second call changes nothing.
        /// </summary>
        internal void EnablePaperStatsLayer(PaperRenderStatsLayer layer)
        {
            if (layer == null)
            {
                return;
            }

            bool changed = !layer.enabled;
            foreach (PaperRenderStatsLayer otherLayer in layer.GetComponents<PaperRenderStatsLayer>())
            {
                if (otherLayer != layer && otherLayer.enabled && IsNativePaperLayer(otherLayer))
                {
                    otherLayer.enabled = false;
                    changed = true;
                }
            }
            layer.enabled = true;
            if (changed)
            {
                InvalidatePaperSurface(layer);
            }
        }

        private void InvalidatePaperSurface(PaperRenderStatsLayer layer)
        {
            // Adds 1 to the object's counter, starting from 0 for an unseen object.
            paperSurfaceRevisions[layer.gameObject] = GetSurfaceRevision(layer) + 1;
        }

        private void InvalidateRenderBinding()
        {
            RenderBindingRevision++;
        }

        /// <summary>
        /// Draws the enabled layers of inactive models whose renderer differs from the active
        /// layer's, each layer once, for example a paper layer kept on for borrowed icons under a
        /// gravestone. Does nothing while suspended.
        /// </summary>
        internal void RenderAuxiliaryLayers(CardRenderInfo info)
        {
            if (!CanChangeBinding())
            {
                return;
            }

            foreach (RenderStatsLayer layer in anims
                .Select(FindStatsLayer)
                .Distinct())
            {
                if (layer != null && layer.enabled && !ReferenceEquals(layer, activeLayer) &&
                    !ReferenceEquals(layer.Renderer, activeLayer.Renderer))
                {
                    layer.RenderCard(info);
                }
            }
        }

        /// <summary>
        /// True only for a layer that is the stats layer of one of this card's controllers.
        /// </summary>
        internal bool OwnsRenderLayer(RenderStatsLayer layer)
        {
            return layer != null && anims.Any(anim => FindStatsLayer(anim) == layer);
        }

        public override void ManagedLateUpdate()
        {
            CardAnimationController anim = activeAnim;
            if (anim == null)
            {
                return;
            }

            // Every frame, the shown borrowed model is kept under the active renderer.
            if (renderedPaperAbilityLayer != null && borrowedAbilityModel != null && anim.cardRenderer != null)
            {
                FollowBorrowedAbilityModel(anim);
            }

            // The cached state is passed in, and UpdateAnim runs only on a change.
            bool hiddenBySlot = anim is WizardCardAnimationController wizard &&
                WizardBattlePortraitSlotPatches.HasVisibleSlotStats(PlayableCard, wizard, wizardCardHiddenBySlot);
            if (hiddenBySlot != wizardCardHiddenBySlot)
            {
                wizardCardHiddenBySlot = hiddenBySlot;
                UpdateAnim(anim);
            }
        }

        /// <summary>
        /// Places the borrowed model at the active renderer's position in card space. Gravestones
        /// are lowered by the pivot height, and the result is set 0.01 back on z. Example: a
        /// gravestone renderer at local (0, 0.5, 0) gives (0, 0.14, -0.01).
        /// </summary>
        private void FollowBorrowedAbilityModel(CardAnimationController anim)
        {
            Vector3 localPosition = transform.InverseTransformPoint(anim.cardRenderer.transform.position);
            if (anim is GravestoneCardAnimationController)
            {
                localPosition.y -= GRAVESTONE_PIVOT_HEIGHT;
            }
            localPosition.z -= 0.01f;
            borrowedAbilityModel.position = transform.TransformPoint(localPosition);
        }

        private const float GRAVESTONE_PIVOT_HEIGHT = 0.36f;

        /// <summary>
        /// Filled by Awake and AddAnim in creation order. Lookups that include derived types return
        /// the first match in this order.
        /// </summary>
        internal List<CardAnimationController> anims = new List<CardAnimationController>();

        /// <summary>
        /// Hides the renderers of paper and wizard models other than the active one. A paper model
        /// sharing the active wizard's renderer stays visible. A wizard hidden by its slot hides
        /// every paper and wizard renderer. Gravestones are hidden unless active. Disk models are
        /// not touched here.
        /// </summary>
        private void UpdateAnim(CardAnimationController anim)
        {
            // Hide Wizard, Paper and Gravestone anims (other than the active anim)
            bool hideWizardAnim = wizardCardHiddenBySlot && anim is WizardCardAnimationController;
            foreach (CardAnimationController a in anims)
            {
                if (a is PaperCardAnimationController || a is WizardCardAnimationController)
                {
                    bool hideCardRenderer = a.cardRenderer != anim.cardRenderer || hideWizardAnim;
                    a.cardRenderer.forceRenderingOff = hideCardRenderer;
                    foreach (PaperRenderStatsLayer paperLayer in a.cardRenderer.GetComponentsInChildren<PaperRenderStatsLayer>(true))
                    {
                        // The shown borrowed layer stays drawn under a hidden model, but only
                        // while the active model is face up and no slot is hiding the wizard.
                        bool borrowedSelection = hideCardRenderer && !hideWizardAnim && !anim.FaceDown && renderedPaperAbilityLayer != null && renderedPaperAbilityLayer.enabled && renderedPaperAbilityLayer.gameObject == paperLayer.gameObject;
                        if (borrowedSelection && borrowedAbilityModel != null)
                        {
                            // Moved before it is drawn, so it does not appear for a frame at its
                            // old position.
                            FollowBorrowedAbilityModel(anim);
                        }
                        paperLayer.GetComponent<Renderer>().forceRenderingOff = hideCardRenderer && !borrowedSelection;
                        if (paperLayer.bendableCardRenderer != null)
                        {
                            Renderer bendableRenderer = paperLayer.bendableCardRenderer;
                            bendableRenderer.forceRenderingOff = hideCardRenderer && !borrowedSelection;
                            // On a borrowed selection, material slot 1 gets a clear _Color so only
                            // the other slots show. Otherwise a null block removes that override.
                            if (bendableRenderer.sharedMaterials.Length > 1)
                            {
                                MaterialPropertyBlock materialPropertyBlock = null;
                                if (borrowedSelection)
                                {
                                    materialPropertyBlock = new MaterialPropertyBlock();
                                    materialPropertyBlock.SetColor("_Color", Color.clear);
                                }
                                bendableRenderer.SetPropertyBlock(materialPropertyBlock, 1);
                            }
                        }
                    }
                }
                else if (a is GravestoneCardAnimationController)
                {
                    // Gravestone renderers are hidden when they are not the active renderer.
                    bool hideCardRenderer = a.cardRenderer != anim.cardRenderer;
                    a.cardRenderer.forceRenderingOff = hideCardRenderer;
                }
            }
        }

        // Copy of PaperCardAnimationController.awake's effect code, but using the provided cardRenderer transform as the parent for the effects.
        private static GameObject GetOrAddPaperEffect(Transform parent, GameObject source)
        {
            // Transform.Find with a plain name searches direct children only. An effect is reused
            // when a child has the source's name.
            Transform existing = parent.Find(source.name);
            if (existing != null)
            {
                return existing.gameObject;
            }

            GameObject effect = Instantiate(source, parent, false);
            // Instantiate appends "(Clone)" to the name, so the name is reset for later Find calls
            // to match.
            effect.name = source.name;
            return effect;
        }

        private static T GetOrAddPaperEffect<T>(Transform parent, T source) where T : Component
        {
            Transform existing = parent.Find(source.name);
            if (existing == null)
            {
                T effect = Instantiate(source, parent, false);
                effect.gameObject.name = source.name;
                return effect;
            }
            // A child with the right name but no T component is skipped, and a copy under the
            // suffixed name is used or created. Example: a child named "X" without T leads to
            // "X_3DRenderer".
            if (existing.TryGetComponent(out T component))
            {
                return component;
            }
            // Reuse a copy created earlier under the suffixed name.
            string mirrorName = source.name + "_3DRenderer";
            Transform mirrored = parent.Find(mirrorName);
            if (mirrored != null && mirrored.TryGetComponent(out T mirroredComponent))
            {
                return mirroredComponent;
            }
            T newComponent = Instantiate(source, parent, false);
            newComponent.gameObject.name = mirrorName;
            return newComponent;
        }

        /// <summary>
        /// Adds the layer on the source's object with the same bendable settings, disabled unless
        /// asked.
        /// </summary>
        private static void AddPaperStatsLayer<T>(PaperRenderStatsLayer source, bool enabled = false) where T : PaperRenderStatsLayer
        {
            T layer = source.gameObject.AddComponent<T>();
            layer.bendableCardRenderer = source.bendableCardRenderer;
            layer.bendable = source.bendable;
            layer.enabled = enabled;
        }

        // Keep this API in sync with CardAnimationController3D.
        public T GetAnim<T>(bool includeDerivedTypes = false) where T : CardAnimationController3D
        {
            return GetAnim(typeof(T), includeDerivedTypes) as T;
        }

        /// <summary>
        /// Derived-type lookups return the first instance in list order. Exact lookups expect at
        /// most one controller per concrete type, since SingleOrDefault throws on duplicates, and
        /// CanPrepareBranch refuses to add a second one.
        /// </summary>
        public CardAnimationController GetAnim(Type type, bool includeDerivedTypes = false)
        {
            if (includeDerivedTypes)
            {
                return anims.FirstOrDefault(type.IsInstanceOfType);
            }
            else
            {
                return anims.SingleOrDefault(x => x.GetType() == type);
            }
        }

        /// <summary>
        /// Returns -0.52 for any giant controller and 0 for any other, including null.
        /// </summary>
        internal static float GetGiantRendererYOffset(CardAnimationController anim)
        {
            return anim is GiantCardAnimationController or GiantGravestoneCardAnimationController or GiantDiskCardAnimationController or GiantWizardCardAnimationController
                ? CardAnimationControllerManager.GIANT_RENDERER_POSITION.y
                : 0f;
        }
    }
}
