// Stand-in for the game (Assembly-CSharp): the board scenes and the card render cameras, built in
// code (the cameras registered in Resources, the scenes as SceneManager builders).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DiskCardGame
{
    public static partial class GameContent
    {
        // One render camera per style; the Wizard one has no merge or totem icons of its own (the
        // plug-in grafts Nature's), only the Tech one a latch icon.
        private static void RegisterRenderCameras()
        {
            RenderCamera("", "nature", typeof(CardDisplayer3D), true, false);
            RenderCamera("_Grimora", "grimora", typeof(GravestoneCardDisplayer), true, false);
            RenderCamera("_Part3", "part3", typeof(DiskScreenCardDisplayer), true, true);
            RenderCamera("_Magnificus", "magnificus", typeof(CardDisplayer3D), false, false);
        }

        private static void RenderCamera(string suffix, string style, Type displayerType, bool mergeAndTotems, bool latch)
        {
            CardRenderCamera camera = Obj<CardRenderCamera>("CardRenderCamera" + suffix);
            camera.snapshotRenderTexture = new RenderTexture(128, 192, 24) { name = style + "_snapshot" };
            camera.snapshotEmissionRenderTexture = new RenderTexture(128, 192, 24) { name = style + "_snapshot_emission" };
            Obj<Camera>("SnapshotCamera", camera.transform, new Vector3(0f, 0f, -2f)).targetTexture = camera.snapshotRenderTexture;
            Obj<Camera>("EmissionCamera", camera.transform, new Vector3(0f, 0f, -2f)).targetTexture = camera.snapshotEmissionRenderTexture;

            CardDisplayer3D displayer = (CardDisplayer3D)Obj("CardDisplayer", camera.transform).AddComponent(displayerType);
            camera.cardDisplayer = displayer;
            Transform t = displayer.transform;
            displayer.baseRenderer = Part("Base", t);
            displayer.nameText = Text("Name", t, new Vector3(0f, 0.8f, -0.01f));
            displayer.nameGraphicRenderer = Part("NameGraphic", t, new Vector3(0f, 0.8f, 0f));
            displayer.portraitRenderer = Obj<SpriteRenderer>("Portrait", t, new Vector3(0f, 0.3f, -0.01f));
            displayer.emissivePortraitRenderer = Obj<SpriteRenderer>("PortraitEmission", t, new Vector3(0f, 0.3f, -0.02f));
            displayer.costRenderer = Obj<SpriteRenderer>("Cost", t, new Vector3(0.5f, 0.8f, -0.01f));
            displayer.costTextures = Textures(style + "_cost", 4);
            displayer.boneCostTextures = Textures(style + "_bonecost", 10);
            displayer.gemCostTextures = Textures(style + "_gemcost", 3);
            if (displayer is GravestoneCardDisplayer gravestone)
            {
                gravestone.costText = Text("CostText", t, new Vector3(0.5f, 0.8f, -0.02f));
                gravestone.costShadow = Text("CostShadow", t, new Vector3(0.51f, 0.79f, -0.01f));
            }
            AbilityIcons(t, style, mergeAndTotems, latch);
            StatIcons(t);
            Prefab("Prefabs/Cards/CardRenderCamera" + suffix, camera.gameObject);
        }

        private static TextMeshPro Text(string name, Transform parent, Vector3 position)
        {
            return Part(name, parent, position).gameObject.AddComponent<TextMeshPro>();
        }

        // A card's ability icons: default groups of one, two and three icons, and (where the style
        // has them) merge icons, totem icons with their emissive twins, a boon icon and a latch icon.
        internal static CardAbilityIcons AbilityIcons(Transform parent, string style, bool mergeAndTotems, bool latch)
        {
            CardAbilityIcons icons = Obj<CardAbilityIcons>("CardAbilityIcons", parent, new Vector3(0f, -0.3f, -0.01f));
            icons.defaultIconGroups = new List<GameObject>();
            for (int count = 1; count <= 3; count++)
            {
                GameObject group = Obj("DefaultIcons_" + count + "Abilities", icons.transform, default, false);
                for (int i = 0; i < count; i++)
                    Icon("AbilityIcon_" + i, group.transform, new Vector3((i - (count - 1) / 2f) * 0.3f, 0f, 0f));
                icons.defaultIconGroups.Add(group);
            }
            icons.emissiveIconMat = new Material(Shader.Find("Emissive")) { name = style + "_emissive_icon" };
            icons.totemIconMat = new Material(Shader.Find("Standard")) { name = style + "_totem_icon" };
            if (mergeAndTotems)
            {
                icons.mergeIcons = IconRow("MergeIcons", icons.transform, -0.25f);
                icons.totemIcons = IconRow("TotemIcons", icons.transform, -0.5f);
                icons.emissiveTotemIcons = IconRow("EmissiveTotemIcons", icons.transform, -0.5f);
                icons.boonIcon = Part("BoonIcon", icons.transform, new Vector3(0f, 0.5f, 0f)).gameObject;
                icons.boonIcon.SetActive(false);
            }
            if (latch)
                icons.latchIcon = Icon("LatchIcon", icons.transform, new Vector3(0f, 0.25f, 0f));
            return icons;
        }

        private static List<AbilityIconInteractable> IconRow(string name, Transform parent, float y)
        {
            Transform row = Obj(name, parent, new Vector3(0f, y, 0f)).transform;
            return new List<AbilityIconInteractable> { Icon(name + "_0", row, new Vector3(-0.2f, 0f, 0f)), Icon(name + "_1", row, new Vector3(0.2f, 0f, 0f)) };
        }

        private static AbilityIconInteractable Icon(string name, Transform parent, Vector3 position)
        {
            AbilityIconInteractable icon = Part(name, parent, position).gameObject.AddComponent<AbilityIconInteractable>();
            icon.OriginalLocalPosition = position;
            return icon;
        }

        internal static CardStatIcons StatIcons(Transform parent)
        {
            CardStatIcons stats = Obj<CardStatIcons>("CardStatIcons", parent, new Vector3(0f, -0.7f, -0.01f));
            Part("AttackIcon", stats.transform, new Vector3(-0.4f, 0f, 0f));
            Part("HealthIcon", stats.transform, new Vector3(0.4f, 0f, 0f));
            return stats;
        }

        // A board scene: the table with its 3D board and five card slots a side, the act's render
        // camera, and the managers the game keeps beside them.
        private static void BuildBoard(string cameraName, SaveAct act, bool magnificus)
        {
            SaveManager.saveFile.act = act;
            Transform table = Obj("Table").transform;
            BoardManager3D board = (BoardManager3D)Obj("Board", table).AddComponent(magnificus ? typeof(MagnificusBoardManager) : typeof(BoardManager3D));
            board.gameObject.AddComponent<TurnManager>();
            foreach (bool player in new[] { true, false })
            {
                Transform row = Obj(player ? "PlayerSlots" : "OpponentSlots", board.transform).transform;
                for (int i = 0; i < 5; i++)
                {
                    CardSlot slot = Obj<CardSlot>((player ? "PlayerSlot_" : "OpponentSlot_") + i, row, new Vector3((i - 2) * 1.6f, 0f, player ? -1.6f : 1.6f));
                    slot.isPlayerSlot = player;
                    // A slot lies flat on the table (cards lie in its XY plane and take its
                    // rotation); its up points away from its own side, so the opponent's rows face
                    // the player's. The Quad lies in the slot's plane.
                    slot.transform.localRotation = Quaternion.Euler(90f, player ? 0f : 180f, 0f);
                    MeshRenderer quad = Part("Quad", slot.transform);
                    quad.transform.localScale = new Vector3(1.4f, 2.1f, 1f);
                    (player ? board.playerSlots : board.opponentSlots).Add(slot);
                }
            }
            for (int i = 0; i < 5; i++)
            {
                board.playerSlots[i].opposingSlot = board.opponentSlots[i];
                board.opponentSlots[i].opposingSlot = board.playerSlots[i];
            }
            if (magnificus)
            {
                // The finale board keeps its own portrait slots, one over each card slot.
                WizardPortraitSlotManager slots = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(Finale + "3DPortraitSlots"), table).GetComponent<WizardPortraitSlotManager>();
                slots.name = "3DPortraitSlots";
                BindPortraitSlots(slots, slots.playerSlots, board.playerSlots);
                BindPortraitSlots(slots, slots.opponentSlots, board.opponentSlots);
                Obj<MagnificusDuelDisk>("DuelDisk", table, new Vector3(4.5f, 0f, -2f));
            }

            Transform cameras = Obj("CardRenderCameras", null, new Vector3(0f, -50f, 0f)).transform;
            UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/" + cameraName), cameras).name = cameraName;

            Transform managers = Obj("Managers").transform;
            Obj<CardSpawner>("CardSpawner", managers);
            Obj<ViewManager>("ViewManager", managers);
            Obj<AudioController>("AudioController", managers);
            Obj<ResourcesManager>("ResourcesManager", managers);
            Obj<GameFlowManager>("GameFlowManager", managers);
            Obj<TableVisualEffectsManager>("TableVisualEffects", managers);
            Obj<PlayerHand>("PlayerHand", managers, new Vector3(0f, 1f, -4f));
            Obj<SelectableCardArray>("SelectableCardArray", null, new Vector3(0f, 0.5f, -3f)).selectableCardPrefab = Resources.Load<GameObject>("Prefabs/Cards/SelectableCard");
        }

        private static void BindPortraitSlots(WizardPortraitSlotManager manager, List<WizardBattlePortraitSlot> slots, List<CardSlot> cardSlots)
        {
            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (i >= slots.Count)
                {
                    slots.Add(UnityEngine.Object.Instantiate(slots[0], slots[0].transform.parent));
                    manager.slotBorderRenderers.Add(slots[i].transform.Find("Border").GetComponent<Renderer>());
                }
                slots[i].cardSlot = cardSlots[i];
                slots[i].transform.position = cardSlots[i].transform.position;
            }
        }
    }
}
