/*
 * A BepInEx plugin that copies its config toggles into the static Config fields, applies every
 * Harmony patch in its own assembly, and then reacts to scene loads and unloads. On each
 * non-additive load with a CardRenderCamera, it fills CardRenderCameras with one entry per
 * CardTemple value. The scene's own camera keeps its style's index, and prefab copies fill the
 * other styles. Nature and Wizard displays get each other's cost textures and icons, and every
 * camera is bound to a per-scene snapshot owner that is released when that scene unloads. With the
 * portrait toggle on, it also fits a 3D portrait slot manager onto the board's card slots.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DiskCardGame
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("community.inscryption.patch", DependencyFlags.SoftDependency)]
    [BepInDependency("cyantist.inscryption.api", DependencyFlags.SoftDependency)]
    [HarmonyPatch]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Built in the static initializer with the plugin GUID as its Harmony id. ApplyPatches
        /// uses it to patch the whole assembly.
        /// </summary>
        private static readonly Harmony harmony = new Harmony(GUID);

        public const string GUID = "brivenia.inscryption.3drenderer";
        public const string NAME = "3DRenderer";
        public const string VERSION = "0.3.4";

        /// <summary>
        /// Indexed by (int)CardTemple and rebuilt on every non-additive scene load. If the loaded
        /// scene has no CardRenderCamera, every element is null.
        /// </summary>
        public static CardRenderCamera[] CardRenderCameras { get; private set; }

        /// <summary>
        /// Each Config field takes the bound entry's value once here. The toggles are read before
        /// the patches are applied and before the scene handlers are registered.
        /// </summary>
        void Awake()
        {
            Config.UsingPaperMergeAbilities = base.Config.Bind("Renderer", "Using Paper Merge Abilities", true, "Toggle whether to use paper renderer for merge abilities.").Value;
            Config.UsingPaperTotemAbilities = base.Config.Bind("Renderer", "Using Paper Totem Abilities", true, "Toggle whether to use paper renderer for totem abilities.").Value;
            Config.UsingPaperDustParticles = base.Config.Bind("Renderer", "Using Paper Dust Particles", true, "Toggle whether to use paper renderer for dust particles.").Value;
            Config.UsingPaperSacrificeParticles = base.Config.Bind("Renderer", "Using Paper Sacrifice Particles", true, "Toggle whether to use paper renderer for sacrifice particles.").Value;
            Config.UsingDiskShielded = base.Config.Bind("Renderer", "Using Disk Shielded", true, "Toggle whether to use disk renderer for shielded.").Value;
            Config.UsingDiskOverclocked = base.Config.Bind("Renderer", "Using Disk Overclocked", true, "Toggle whether to use disk renderer for overclocked.").Value;
            Config.UsingDiskExplosive = base.Config.Bind("Renderer", "Using Disk Explosive", true, "Toggle whether to use disk renderer for explosive.").Value;
            Config.UsingDiskLatchAbility = base.Config.Bind("Renderer", "Using Disk Latch Ability", true, "Toggle whether to use disk renderer for latch ability.").Value;
            Config.UsingWizard3DPortraits = base.Config.Bind("Renderer", "Using Wizard 3D Portraits", true, "Use Wizard portraits and slot stats on both sides of non-Magnificus boards.").Value;

            ApplyPatches();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;

            Logger.LogInfo($"Loaded {NAME} {VERSION}");
        }

        /// <summary>
        /// The resolver is attached only while PatchAll runs. The finally block removes it even if
        /// patching throws.
        /// </summary>
        private static void ApplyPatches()
        {
            // Redirect only the unavailable managed dependency; Unity bundles mscorlib.
            System.AppDomain.CurrentDomain.AssemblyResolve += ResolveEmitAssembly;
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
            }
            finally
            {
                System.AppDomain.CurrentDomain.AssemblyResolve -= ResolveEmitAssembly;
            }
        }

        /// <summary>
        /// Returns the runtime's core assembly only when three things all hold: this plugin's
        /// assembly makes the request, the name asked for is System.Reflection.Emit.ILGeneration,
        /// and that core assembly is mscorlib. Returning null in every other case leaves the
        /// request to normal resolution.
        /// </summary>
        private static Assembly ResolveEmitAssembly(object sender, System.ResolveEventArgs args)
        {
            if (args.RequestingAssembly != typeof(Plugin).Assembly
                || new AssemblyName(args.Name).Name != "System.Reflection.Emit.ILGeneration"
                || typeof(object).Assembly.GetName().Name != "mscorlib")
                return null;

            return typeof(object).Assembly;
        }

        /// <summary>
        /// Additive loads return at once, so the cameras and portrait slots are set up only when a
        /// scene replaces the current ones.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (mode == UnityEngine.SceneManagement.LoadSceneMode.Additive)
                return;

            // The array starts with the scene's camera, or null, at every index. For example, with
            // N CardTemple values there are N references to one instance, which the lines below
            // then overwrite per style.
            CardRenderCameras = Enumerable.Repeat(Singleton<CardRenderCamera>.Instance, Enum.GetValues(typeof(CardTemple)).Length).ToArray();
            if (Singleton<CardRenderCamera>.Instance != null)
            {
                Patches.SceneSnapshotTextures snapshotOwner = new Patches.SceneSnapshotTextures();
                // Dictionary.Add throws if this scene is already a key, so each scene may have
                // only one snapshot owner until OnSceneUnloaded removes it.
                snapshotTexturesByScene.Add(scene, snapshotOwner);
                Transform parent = Singleton<CardRenderCamera>.Instance.transform.parent;
                string loadedCameraName = Singleton<CardRenderCamera>.Instance.gameObject.name;
                // Ownership is a case-insensitive substring test on the camera's object name. For
                // example, "CardRenderCamera_Grimora" sets only ownsGrimoraCamera.
                bool ownsGrimoraCamera = loadedCameraName.ToLowerInvariant().Contains("grimora");
                bool ownsP3Camera = loadedCameraName.ToLowerInvariant().Contains("part3");
                bool ownsMagnificusCamera = loadedCameraName.ToLowerInvariant().Contains("magnificus");

                // The scene's camera keeps the index of its own style. A plain camera stays at
                // Nature's index, so the base prefab is only created when the scene camera belongs
                // to another style.
                if (ownsGrimoraCamera || ownsP3Camera || ownsMagnificusCamera)
                    CardRenderCameras[(int)CardTemple.Nature] = Instantiate(Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera").GetComponent<CardRenderCamera>(), parent);
                // Every style whose camera the scene doesn't own gets a fresh prefab instance
                // under the same parent as the scene camera.
                if (!ownsGrimoraCamera)
                    CardRenderCameras[(int)CardTemple.Undead] = Instantiate(Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera_Grimora").GetComponent<CardRenderCamera>(), parent);
                if (!ownsP3Camera)
                    CardRenderCameras[(int)CardTemple.Tech] = Instantiate(Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera_Part3").GetComponent<CardRenderCamera>(), parent);
                if (!ownsMagnificusCamera)
                    CardRenderCameras[(int)CardTemple.Wizard] = Instantiate(Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera_Magnificus").GetComponent<CardRenderCamera>(), parent);
                // All prefab copies exist before this loop starts, so the Nature and Wizard
                // branches can read each other's displayers whatever the index order.
                for (int templeIndex = 0; templeIndex < CardRenderCameras.Length; templeIndex++)
                {
                    // The offset grows with the index. For example, index 2 is raised by 40 local
                    // units above the parent-relative start.
                    CardRenderCamera renderCamera = CardRenderCameras[templeIndex];
                    // Each render texture needs its own camera, so put each pair of cameras at a distance where they cannot see the other's objects.
                    renderCamera.transform.localPosition += Vector3.up * 20 * templeIndex;
                    CardDisplayer display = renderCamera.cardDisplayer;
                    // Nature's displayer takes the Wizard camera's gem cost textures.
                    if (templeIndex == (int)CardTemple.Nature)
                        display.gemCostTextures = CardRenderCameras[(int)CardTemple.Wizard].cardDisplayer.gemCostTextures;
                    else if (templeIndex == (int)CardTemple.Wizard)
                    {
                        // Clones Nature's ability icons under the Wizard displayer and discards
                        // the clone's default icon groups. It hands the clone's merge, totem and
                        // boon references to the Wizard icons, moves the remaining children
                        // across, and then destroys the emptied clone.
                        CardAbilityIcons wizardIcons = display.GetComponentInChildren<CardAbilityIcons>(true);
                        CardAbilityIcons natureIcons = Instantiate(CardRenderCameras[(int)CardTemple.Nature].cardDisplayer.GetComponentInChildren<CardAbilityIcons>(true), display.transform);
                        foreach (GameObject defaultGroup in natureIcons.defaultIconGroups)
                        {
                            // Destroy only takes effect at the end of the frame. Detaching first
                            // removes these groups from the clone at once, so the child loop below
                            // does not carry them into the Wizard icons.
                            defaultGroup.transform.SetParent(null);
                            Destroy(defaultGroup);
                        }
                        wizardIcons.mergeIcons = natureIcons.mergeIcons;
                        wizardIcons.totemIcons = natureIcons.totemIcons;
                        wizardIcons.emissiveTotemIcons = natureIcons.emissiveTotemIcons;
                        wizardIcons.boonIcon = natureIcons.boonIcon;
                        wizardIcons.emissiveIconMat = natureIcons.emissiveIconMat;
                        wizardIcons.totemIconMat = natureIcons.totemIconMat;
                        // Each SetParent takes the moved child out of the clone, so index 0 is
                        // always the next child. Stepping through by index would skip every other
                        // child.
                        while (natureIcons.transform.childCount > 0)
                        {
                            Transform child = natureIcons.transform.GetChild(0);
                            // With worldPositionStays the icons keep their world placement, which
                            // changes their local position relative to the new parent. The stored
                            // OriginalLocalPosition is therefore refreshed to match.
                            child.SetParent(wizardIcons.transform, worldPositionStays: true);
                            foreach (AbilityIconInteractable icon in child.GetComponentsInChildren<AbilityIconInteractable>(true))
                                icon.OriginalLocalPosition = icon.transform.localPosition;
                        }
                        Destroy(natureIcons.gameObject);
                        display.costTextures = CardRenderCameras[(int)CardTemple.Nature].cardDisplayer.costTextures;
                        display.boneCostTextures = CardRenderCameras[(int)CardTemple.Nature].cardDisplayer.boneCostTextures;
                    }
                    // Registers the camera with this scene's owner so that OnSceneUnloaded can
                    // release its textures.
                    snapshotOwner.Bind(renderCamera);
                }
                Logger.LogDebug("Instantiated card render cameras");
            }
            // Runs even when the scene had no render camera, but only when the toggle is on and a
            // 3D board exists.
            if (Config.UsingWizard3DPortraits && Singleton<BoardManager3D>.Instance != null)
            {
                Transform boardRoot = Singleton<BoardManager3D>.Instance.transform.root;
                // A manager already under the board root means the slots were set up before, so
                // nothing is added a second time.
                if (boardRoot.GetComponentInChildren<WizardPortraitSlotManager>() != null)
                    return;

                WizardPortraitSlotManager portraitSlots = Instantiate(Resources.Load<GameObject>("Prefabs/FinaleMagnificus/3DPortraitSlots").GetComponent<WizardPortraitSlotManager>(), boardRoot);
                // The prefab's slot list grows by cloning its first slot until it matches the
                // board's count. That requires at least one slot in the prefab and a "Border"
                // child in each clone. Each new border renderer is recorded as well.
                for (int i = 0; i < Singleton<BoardManager3D>.Instance.playerSlots.Count; i++)
                {
                    while (i >= portraitSlots.playerSlots.Count)
                    {
                        WizardBattlePortraitSlot slot = Instantiate(portraitSlots.playerSlots[0], portraitSlots.playerSlots[0].transform.parent);
                        portraitSlots.playerSlots.Add(slot);
                        portraitSlots.slotBorderRenderers.Add(slot.transform.Find("Border").GetComponent<Renderer>());
                    }
                    portraitSlots.playerSlots[i].cardSlot = Singleton<BoardManager3D>.Instance.playerSlots[i];
                    // Single throws unless exactly one recorded border renderer lies under this
                    // slot.
                    Transform portraitMeshRectangle = portraitSlots.slotBorderRenderers.Single(x => x.transform.IsChildOf(portraitSlots.playerSlots[i].transform)).transform;
                    Transform cardSlotMeshRectangle = Singleton<BoardManager3D>.Instance.playerSlots[i].transform.Find("Quad").GetComponent<Renderer>().transform;
                    // Scale comes first, so the translation below uses the border's scaled
                    // position. For example, a quad 1.2 wide and a border 0.8 wide scale the slot
                    // by 1.5, and then the slot moves by the gap between the two centres.
                    portraitSlots.playerSlots[i].transform.localScale *= cardSlotMeshRectangle.TransformVector(Vector3.right).magnitude / portraitMeshRectangle.TransformVector(Vector3.right).magnitude;
                    portraitSlots.playerSlots[i].transform.position += cardSlotMeshRectangle.position - portraitMeshRectangle.position;
                }
                // Mirrors the player loop for the opponent's side, with the same growth, lookup
                // and fitting rules.
                for (int i = 0; i < Singleton<BoardManager3D>.Instance.opponentSlots.Count; i++)
                {
                    while (i >= portraitSlots.opponentSlots.Count)
                    {
                        WizardBattlePortraitSlot slot = Instantiate(portraitSlots.opponentSlots[0], portraitSlots.opponentSlots[0].transform.parent);
                        portraitSlots.opponentSlots.Add(slot);
                        portraitSlots.slotBorderRenderers.Add(slot.transform.Find("Border").GetComponent<Renderer>());
                    }
                    portraitSlots.opponentSlots[i].cardSlot = Singleton<BoardManager3D>.Instance.opponentSlots[i];
                    Transform portraitMeshRectangle = portraitSlots.slotBorderRenderers.Single(x => x.transform.IsChildOf(portraitSlots.opponentSlots[i].transform)).transform;
                    Transform cardSlotMeshRectangle = Singleton<BoardManager3D>.Instance.opponentSlots[i].transform.Find("Quad").GetComponent<Renderer>().transform;
                    portraitSlots.opponentSlots[i].transform.localScale *= cardSlotMeshRectangle.TransformVector(Vector3.right).magnitude / portraitMeshRectangle.TransformVector(Vector3.right).magnitude;
                    portraitSlots.opponentSlots[i].transform.position += cardSlotMeshRectangle.position - portraitMeshRectangle.position;
                }
                // Appends six font meshes to each slot matched to a board slot. Prefab slots
                // beyond the board's count receive none.
                for (int i = 0; i < Singleton<BoardManager3D>.Instance.playerSlots.Count; i++)
                    portraitSlots.playerSlots[i].numberMeshes.AddRange(new Mesh[]
                    {
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_11"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_14"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_9"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_4"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_16"),
                    });
                for (int i = 0; i < Singleton<BoardManager3D>.Instance.opponentSlots.Count; i++)
                    portraitSlots.opponentSlots[i].numberMeshes.AddRange(new Mesh[]
                    {
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_11"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_14"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_9"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_4"),
                        Resources.Load<Mesh>("Art/Assets3D/AbilityIcons3d/Font_16"),
                    });
                // Only boards other than MagnificusBoardManager get these changes. They turn the
                // player stats panels half a turn around each slot's up axis, hide the borders and
                // glow edges, and attach ability icons to every slot.
                if (Singleton<BoardManager3D>.Instance is not MagnificusBoardManager)
                {
                    foreach (WizardBattlePortraitSlot slot in portraitSlots.playerSlots)
                    {
                        slot.statsPanelParent.RotateAround(slot.transform.position, slot.transform.up, 180);
                    }
                    foreach (Renderer border in portraitSlots.slotBorderRenderers)
                    {
                        border.forceRenderingOff = true;
                    }
                    foreach (WizardBattlePortraitSlot slot in portraitSlots.playerSlots.Concat(portraitSlots.opponentSlots))
                    {
                        ParticleSystem.MainModule main = slot.projectileSmoke.main;
                        // MainModule is a struct view whose setters write straight to the particle
                        // system. Hierarchy scaling lets smoke and dust follow the slot's new
                        // scale.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        main = slot.projectileDust.main;
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        slot.gameObject.AddComponent<Patches.WizardSlotAbilityIcons>().Initialize(slot);
                        foreach (Renderer edgeRenderer in slot.glowEdgeRenderers)
                            edgeRenderer.forceRenderingOff = true;
                    }
                }
                Logger.LogDebug("Instantiated wizard portrait slot manager");
            }
        }

        /// <summary>
        /// Only scenes that received an owner in OnSceneLoaded have an entry. Others, such as
        /// additive loads or scenes without a render camera, are ignored.
        /// </summary>
        private void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
        {
            if (snapshotTexturesByScene.TryGetValue(scene, out Patches.SceneSnapshotTextures snapshotOwner))
            {
                snapshotOwner.Release(scene, Logger);
                snapshotTexturesByScene.Remove(scene);
            }
        }

        /// <summary>
        /// Maps each non-additively loaded scene that had a render camera to the owner of its
        /// snapshot textures. Entries are added on load and removed after release on unload.
        /// </summary>
        private readonly Dictionary<UnityEngine.SceneManagement.Scene, Patches.SceneSnapshotTextures> snapshotTexturesByScene
            = new Dictionary<UnityEngine.SceneManagement.Scene, Patches.SceneSnapshotTextures>();

        /// <summary>
        /// Filled once in Awake from the "Renderer" config section and read as plain static flags
        /// afterwards, as OnSceneLoaded does with UsingWizard3DPortraits.
        /// </summary>
        public static class Config
        {
            public static bool UsingPaperMergeAbilities;
            public static bool UsingPaperTotemAbilities;
            public static bool UsingPaperDustParticles;
            public static bool UsingPaperSacrificeParticles;
            public static bool UsingDiskShielded;
            public static bool UsingDiskOverclocked;
            public static bool UsingDiskExplosive;
            public static bool UsingDiskLatchAbility;
            public static bool UsingWizard3DPortraits;
        }
    }
}
