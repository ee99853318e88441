/*
 * Tests how the plugin fills Plugin.CardRenderCameras from scene loads. A single load yields four
 * cameras, one per temple, stacked under one parent; they hold copied render textures and share
 * cost textures and icon materials. Unloading destroys the copies and points any surviving camera
 * back at its prefab's textures. Prefab loads each temple's prefab by index, so tests can tell
 * copies from originals. Other tests cover other boards, additive and camera-less scenes, the
 * Wizard portrait slots, and the setting that turns the slots off.
 */
using DiskCardGame;
using DiskCardGame.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Renderer3D.Tests;

[Collection("Game")]
public class SceneTests
{
    /// <summary>
    /// Temple index 0 to 3 picks the name suffix: none, _Grimora, _Part3, _Magnificus. Any other
    /// index throws.
    /// </summary>
    static CardRenderCamera Prefab(int temple) => Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera"
        + new[] { "", "_Grimora", "_Part3", "_Magnificus" }[temple]).GetComponent<CardRenderCamera>();

    /// <summary>
    /// The first camera targets the main snapshot texture and the second the emission one, as
    /// asserted below.
    /// </summary>
    static Camera[] Cameras(CardRenderCamera camera) => camera.GetComponentsInChildren<Camera>(true);

    [Fact]
    public void SingleLoadSetsUpOneCameraPerTempleWithSceneCopiesAndUnloadRestoresThem()
    {
        Game.LoadBoard();
        CardRenderCamera[] cameras = Plugin.CardRenderCameras;
        Assert.Equal(4, cameras.Length);
        // Index 2 is the scene's own Part3 camera, not a copy.
        Assert.Same(Object.FindObjectsOfType<CardRenderCamera>().Single(c => c.name == "CardRenderCamera_Part3"), cameras[2]);
        for (int i = 0; i < 4; i++)
        {
            Assert.Same(cameras[2].transform.parent, cameras[i].transform.parent);
            // The cameras are stacked 20 units apart in local y, so index 3 sits at 60.
            Assert.Equal(20f * i, cameras[i].transform.localPosition.y, 3);
            // Each camera renders into its own copy, not the prefab's shared render texture.
            Assert.NotSame(Prefab(i).snapshotRenderTexture, cameras[i].snapshotRenderTexture);
            Assert.Equal([cameras[i].snapshotRenderTexture, cameras[i].snapshotEmissionRenderTexture], Cameras(cameras[i]).Select(c => c.targetTexture));
        }
        CardDisplayer nature = cameras[0].cardDisplayer, wizard = cameras[3].cardDisplayer;
        // Cost texture arrays are shared by reference between the Nature and Wizard displayers.
        Assert.Same(wizard.gemCostTextures, nature.gemCostTextures);
        Assert.Same(nature.costTextures, wizard.costTextures);
        Assert.Same(nature.boneCostTextures, wizard.boneCostTextures);
        CardAbilityIcons icons = wizard.GetComponentsInChildren<CardAbilityIcons>(true).Single();
        CardAbilityIcons natureIcons = nature.GetComponentInChildren<CardAbilityIcons>(true);
        // The Wizard icons gain three default icon groups.
        Assert.Equal(3, icons.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("DefaultIcons_")));
        Assert.All(icons.mergeIcons.Concat(icons.totemIcons).Concat(icons.emissiveTotemIcons), icon =>
        {
            Assert.True(icon.transform.IsChildOf(icons.transform));
            // The added icons sit at their original local positions under the Wizard's icons.
            Assert.Equal(icon.transform.localPosition, icon.OriginalLocalPosition);
        });
        Assert.True(icons.boonIcon.transform.IsChildOf(icons.transform));
        // Icon materials are shared with the Nature displayer rather than duplicated.
        Assert.Same(natureIcons.totemIconMat, icons.totemIconMat);
        Assert.Same(natureIcons.emissiveIconMat, icons.emissiveIconMat);

        // A camera that outlives the scene is pointed back at its original; only the copies go.
        cameras[1].transform.SetParent(null);
        // Camera 1 is detached and kept alive so that it outlives the unload.
        Object.DontDestroyOnLoad(cameras[1].gameObject);
        RenderTexture copy = cameras[1].snapshotRenderTexture, otherCopy = cameras[2].snapshotEmissionRenderTexture;
        SceneManager.UnloadScene(SceneManager.GetActiveScene());
        try
        {
            // One frame lets the destroys queued at unload take effect.
            Frames.Run();
            // Unity's == reports destroyed textures as null, so both copies were destroyed.
            Assert.True(copy == null && otherCopy == null);
            Assert.Same(Prefab(1).snapshotRenderTexture, cameras[1].snapshotRenderTexture);
            Assert.Equal([Prefab(1).snapshotRenderTexture, Prefab(1).snapshotEmissionRenderTexture], Cameras(cameras[1]).Select(c => c.targetTexture));
            // The prefabs' own textures survive on all four temples.
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(Prefab(i).snapshotRenderTexture != null && Prefab(i).snapshotEmissionRenderTexture != null));
        }
        finally
        {
            // DestroyImmediate removes the kept camera at once so that later tests do not find it.
            Object.DestroyImmediate(cameras[1].gameObject);
        }
    }

    [Theory]
    [InlineData(GameContent.NatureBoard, 0)]
    [InlineData(GameContent.GrimoraBoard, 1)]
    [InlineData(GameContent.MagnificusBoard, 3)]
    public void OtherBoardsKeepTheirOwnCameraAtItsIndex(string scene, int index)
    {
        Game.LoadBoard(scene);
        // The board's own camera, found by its 20 * index height, sits at that index, and the
        // other three indices are filled with distinct cameras.
        Assert.Equal(Object.FindObjectsOfType<CardRenderCamera>().Single(c => c.transform.localPosition.y == 20f * index), Plugin.CardRenderCameras[index]);
        Assert.Equal(4, Plugin.CardRenderCameras.Distinct().Count());
    }

    [Fact]
    public void AdditiveLoadChangesNothingAndACameraLessSceneLeavesNulls()
    {
        Game.LoadBoard();
        CardRenderCamera[] cameras = Plugin.CardRenderCameras;
        // An additive load must leave the array instance untouched.
        SceneManager.LoadScene(GameContent.NatureBoard, LoadSceneMode.Additive);
        Assert.Same(cameras, Plugin.CardRenderCameras);
        CardRenderCamera additive = Object.FindObjectsOfType<CardRenderCamera>().Single(c => c.name == "CardRenderCamera");
        // The additively loaded camera keeps the prefab's texture, so it was not copied.
        Assert.Same(Prefab(0).snapshotRenderTexture, additive.snapshotRenderTexture);
        // Still only one portrait slot manager after the additive load.
        Assert.Single(Object.FindObjectsOfType<WizardPortraitSlotManager>());

        SceneManager.RegisterSceneBuilder("EmptyScene", () => new GameObject("Empty"));
        SceneManager.LoadScene("EmptyScene");
        // A scene without cameras resets every index to null.
        Assert.Equal(new CardRenderCamera[4], Plugin.CardRenderCameras);
        SceneManager.UnloadScene("EmptyScene");
    }

    [Fact]
    public void ACameraBoundTwiceInOneSceneKeepsNoDestroyedTexture()
    {
        // A scene camera whose name tells two styles fills both indices and is bound twice.
        SceneManager.RegisterSceneBuilder("TwoStyleScene", () =>
            Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/CardRenderCamera_Part3")).name = "CardRenderCamera_Grimora_Part3");
        // The single camera is named for two styles, so it fills indices 1 and 2.
        SceneManager.LoadScene("TwoStyleScene");
        CardRenderCamera camera = Plugin.CardRenderCameras[1];
        Assert.Same(camera, Plugin.CardRenderCameras[2]);
        RenderTexture copy = camera.snapshotRenderTexture;
        Assert.NotSame(Prefab(2).snapshotRenderTexture, copy);
        // Both indices share one copy, which the camera's first child renders into.
        Assert.Same(copy, Cameras(camera)[0].targetTexture);

        Object.DontDestroyOnLoad(camera.gameObject);
        try
        {
            SceneManager.UnloadScene("TwoStyleScene");
            Frames.Run();
            // After unload the copy is destroyed but the prefab texture is intact.
            Assert.True(copy == null && Prefab(2).snapshotRenderTexture != null);
            // `is null` covers unassigned references and == covers the prefab's live textures, so
            // no field may point at the destroyed copy.
            Assert.All(Cameras(camera).Select(c => c.targetTexture).Append(camera.snapshotRenderTexture).Append(camera.snapshotEmissionRenderTexture),
                texture => Assert.True(texture is null || texture == Prefab(2).snapshotRenderTexture || texture == Prefab(2).snapshotEmissionRenderTexture));
        }
        finally
        {
            Object.DestroyImmediate(camera.gameObject);
        }
    }

    [Fact]
    public void A3DBoardGetsPortraitSlotsOverItsCardSlots()
    {
        Game.LoadBoard();
        // The cast throws if the default board is not a 3D board.
        BoardManager3D board = (BoardManager3D)BoardManager.Instance;
        WizardPortraitSlotManager manager = board.transform.root.GetComponentsInChildren<WizardPortraitSlotManager>().Single();
        string[] fonts = ["Font_11", "Font_14", "Font_9", "Font", "Font_4", "Font_16"];
        // Player and opponent slots are checked against their board slots in the same way.
        foreach (var (slots, cardSlots) in new[] { (manager.playerSlots, board.playerSlots), (manager.opponentSlots, board.opponentSlots) })
        {
            // Portrait slots map in order onto the board's card slots.
            Assert.Equal(cardSlots, slots.Select(slot => slot.cardSlot));
            foreach (WizardBattlePortraitSlot slot in slots)
            {
                Transform border = manager.slotBorderRenderers.Single(r => r.transform.IsChildOf(slot.transform)).transform;
                Transform quad = slot.cardSlot.transform.Find("Quad");
                // The border matches the slot quad's x scale and position.
                Assert.Equal(quad.TransformVector(Vector3.right).magnitude, border.TransformVector(Vector3.right).magnitude, 3);
                Assert.True(Vector3.Distance(quad.position, border.position) < 1e-3f);
                Assert.Equal(fonts, slot.numberMeshes.TakeLast(6).Select(mesh => mesh.name));
                // Hierarchy scaling lets the particles follow the slot's scale.
                Assert.Equal(ParticleSystemScalingMode.Hierarchy, slot.projectileSmoke.main.scalingMode);
                Assert.Equal(ParticleSystemScalingMode.Hierarchy, slot.projectileDust.main.scalingMode);
                // Glow edges and the border are forced off rather than disabled.
                Assert.All(slot.glowEdgeRenderers.Append(border.GetComponent<Renderer>()), r => Assert.True(r.forceRenderingOff));
                Assert.NotNull(slot.GetComponent<WizardSlotAbilityIcons>());
                // Player panels are turned half a turn about the slot's up axis.
                float facing = slots == manager.playerSlots ? -1f : 1f;
                // A dot product of -1 for player panels and 1 for opponent panels.
                Assert.Equal(facing, Vector3.Dot(slot.statsPanelParent.forward, slot.transform.forward), 3);
            }
        }
    }

    [Fact]
    public void PortraitSlotsAreNotAddedToTheMagnificusBoardNorWithTheSettingOff()
    {
        Game.LoadBoard(GameContent.MagnificusBoard);
        WizardPortraitSlotManager own = Object.FindObjectsOfType<WizardPortraitSlotManager>().Single();
        // The Magnificus board keeps its own manager, and no slot ability icons are added to it.
        Assert.DoesNotContain(own.playerSlots, slot => slot.GetComponent<WizardSlotAbilityIcons>() != null);

        Plugin.Config.UsingWizard3DPortraits = false;
        try
        {
            Game.LoadBoard();
            // With the setting off, a load adds no manager at all.
            Assert.Empty(Object.FindObjectsOfType<WizardPortraitSlotManager>());
        }
        finally
        {
            // Restored in finally, because the config is shared by later tests.
            Plugin.Config.UsingWizard3DPortraits = true;
        }
    }

    [Fact]
    public void SlotStatsPanelShowsTheAbilitiesTheCardShowsNow()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Place(GameContent.TechCard, 0);
        // No frame runs between adding the temporary mod and showing the panel, so the panel must
        // read the card's abilities at the moment it is shown.
        card.temporaryMods.Add(new CardModificationInfo(Ability.Flying));
        WizardBattlePortraitSlot slot = WizardPortraitSlotManager.Instance.GetPortraitSlotForCardSlot(card.Slot);
        slot.ShowStatsPanel();
        // Two of the three icon renderers are on.
        Assert.Equal([true, true, false], slot.abilityIconRenderers.Select(r => r.enabled));
    }
}
