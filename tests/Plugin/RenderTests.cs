/*
 * Tests, run in the shared "Game" collection, for rendering each card layer through its style's
 * render camera. They also check that stale snapshots are destroyed, that gravestone and disk
 * cards borrow icons from a paper model, and that the config switches turn borrowing off. Each
 * test first calls Game.LoadBoard. Cards are created through Spawn, which adds the given mods and
 * then steps three frames so the first render finishes. The helpers read results back from layer
 * materials and from the camera displayers' renderers. Config switches are shared by every test,
 * so any test that changes them restores them in a finally block.
 */
using DiskCardGame;
using DiskCardGame.Patches;
using UnityEngine;
using Xunit;

namespace Renderer3D.Tests;

[Collection("Game")]
public class RenderTests
{
    /// <summary>
    /// Indices follow style order: the first test pairs indices 0 to 3 with the Nature, Undead,
    /// Tech and Wizard cards.
    /// </summary>
    static CardRenderCamera[] Cameras => Plugin.CardRenderCameras;

    /// <summary>
    /// Tests compare this texture by name, in the form "&lt;camera name&gt; main snapshot", which
    /// shows which camera produced it.
    /// </summary>
    static Texture MainTex(RenderStatsLayer layer) => layer.Renderer.material.mainTexture;

    /// <summary>
    /// Counts every loaded Texture2D with the camera's main-snapshot name, whether or not anything
    /// is showing it. An unchanged count after a stale render shows that the stale snapshot was
    /// destroyed rather than left alive.
    /// </summary>
    static int LiveSnapshots(int camera) =>
        Resources.FindObjectsOfTypeAll<Texture2D>().Count(t => t.name == Cameras[camera].name + " main snapshot");

    /// <summary>
    /// Single throws unless the card has exactly one layer of type T. Inactive children are
    /// included, so disabled layers can be found and their enabled flag checked.
    /// </summary>
    static T Layer<T>(Card card) where T : RenderStatsLayer => card.GetComponentsInChildren<T>(true).Single();

    static PlayableCard Spawn(string name, params CardModificationInfo[] mods)
    {
        PlayableCard card = Game.Spawn(name);
        // The mods are added before any frame runs, so the first render already sees them.
        card.Info.Mods.AddRange(mods);
        // Three frames let the spawn's render complete. Tests that want a render left half done
        // step one frame instead.
        Frames.Run(3);
        return card;
    }

    /// <summary>
    /// A plain Card yields null for the third argument.
    /// </summary>
    static void UpdateIcons(Card card) => card.AbilityIcons.UpdateAbilityIcons(card.Info, null, card as PlayableCard);

    /// <summary>
    /// Each getter builds a new instance on every access. Merge and Latch carry the same ability,
    /// Sharp; only the source flag decides whether it lands in the merge icons or the latch icon.
    /// </summary>
    static CardModificationInfo Merge => new(Ability.Sharp) { fromCardMerge = true };
    static CardModificationInfo Totem => new(Ability.Flying) { fromTotem = true };
    static CardModificationInfo Latch => new(Ability.Sharp) { fromLatch = true };

    /// <summary>
    /// First throws if no renderer has that name. Hiding is read from forceRenderingOff, the flag
    /// the auxiliary display sets, rather than from enabled.
    /// </summary>
    static bool Hidden(int camera, string part) =>
        Cameras[camera].cardDisplayer.GetComponentsInChildren<Renderer>(true).First(r => r.name == part).forceRenderingOff;

    [Fact]
    public void RenderCardRoutesEachLayerThroughItsStylesCamera()
    {
        Game.LoadBoard();
        string[] names = [GameContent.NatureCard, GameContent.UndeadCard, GameContent.TechCard, GameContent.WizardCard];
        // Index i pairs names[i] with Cameras[i], so a Tech card must come out of camera 2.
        for (int i = 0; i < names.Length; i++)
        {
            RenderStatsLayer layer = Spawn(names[i]).StatsLayer;
            Assert.Equal(Cameras[i].name + " main snapshot", MainTex(layer).name);
            // The emission map must come from the same camera as the main texture.
            Assert.Equal(Cameras[i].name + " emission snapshot", layer.Renderer.material.GetTexture("_EmissionMap").name);
        }

        // The disk layer hides the cost on its own copy of the info.
        Assert.False(Spawn(GameContent.TechCard).RenderInfo.hiddenCost);

        // A paper card turned gravestone keeps its paper layer enabled: it renders as auxiliary
        // after the main one, on a display with every renderer forced off.
        PlayableCard card = Spawn(GameContent.NatureCard);
        // Swaps the Nature model for a gravestone, so the card now carries both a paper layer and
        // a gravestone layer.
        card.SetInfo(GameContent.CardInfo(GameContent.UndeadCard));
        Frames.Run(3);
        // The active layer now uses the Undead camera (1), while the paper layer is still drawn by
        // the Nature camera (0).
        Assert.Equal(Cameras[1].name + " main snapshot", MainTex(card.StatsLayer).name);
        Assert.Equal(Cameras[0].name + " main snapshot", MainTex(Layer<PaperRenderStatsLayer>(card)).name);
        // After the auxiliary render, every renderer on the Nature camera's displayer is forced
        // off.
        Assert.All(Cameras[0].cardDisplayer.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));

        // A live render counts its camera on all four.
        CardInfo animated = GameContent.CardInfo(GameContent.NatureCard);
        // An AnimatedPortrait appearance makes the spawn use a live render.
        animated.appearanceBehaviour.Add(CardAppearanceBehaviour.Appearance.AnimatedPortrait);
        // The baseline comes from camera 0 only, so the assertion below holds only if all four
        // counters matched and each rose by one.
        int before = Cameras[0].totalLiveCamerasCreated;
        CardSpawner.SpawnPlayableCard(animated);
        Assert.All(Cameras, camera => Assert.Equal(before + 1, camera.totalLiveCamerasCreated));
    }

    [Fact]
    public void StaleSnapshotsAreDestroyedInsteadOfAssigned()
    {
        Game.LoadBoard();
        // Binding revision: the model switches while the paper snapshot is under way.
        PlayableCard card = Spawn(GameContent.NatureCard);
        PaperRenderStatsLayer paper = Layer<PaperRenderStatsLayer>(card);
        Texture shown = MainTex(paper);
        // Starts a paper snapshot; a single frame leaves it under way.
        card.RenderCard();
        Frames.Run();
        int live = LiveSnapshots(0);
        // Switching the model mid-render makes the pending snapshot stale.
        card.SetInfo(GameContent.CardInfo(GameContent.UndeadCard));
        Frames.Run();
        // The paper layer still shows its old texture, and the live-snapshot count did not grow,
        // so the stale one was destroyed.
        Assert.Equal((shown, live), (MainTex(paper), LiveSnapshots(0)));

        // Surface revision: the borrow of the paper layer ends while its snapshot is under way.
        card = Spawn(GameContent.UndeadCard, Merge);
        // With the Merge mod, updating the icons makes the gravestone borrow the paper layer's
        // merge icons.
        UpdateIcons(card);
        card.RenderCard();
        Frames.Run(3);
        paper = Layer<PaperRenderStatsLayer>(card);
        shown = MainTex(paper);
        card.RenderCard();
        Frames.Run();
        live = LiveSnapshots(0);
        // Clearing the mods and updating the icons ends the borrow while the second render is
        // still pending.
        card.Info.Mods.Clear();
        UpdateIcons(card);
        Frames.Run();
        // The paper layer stays enabled, so an enabled flag alone would not have refused the
        // texture; it still keeps its old one.
        Assert.Equal((true, shown, live), (paper.enabled, MainTex(paper), LiveSnapshots(0)));

        // A disabled canvas layer beside the enabled paper layer refuses a texture.
        card = Spawn(GameContent.WizardCard);
        // A Wizard card switched to Nature leaves a disabled canvas layer next to the enabled
        // paper layer.
        card.SetInfo(GameContent.CardInfo(GameContent.NatureCard));
        var texture = new Texture2D(1, 1);
        // Camera 3 offers the texture directly to the disabled canvas layer.
        Cameras[3].SetRenderLayerMainTexture(Layer<CanvasRenderStatsLayer>(card), texture);
        Frames.Run();
        Assert.NotSame(texture, MainTex(card.StatsLayer));
        // Unity's overloaded == is true for a destroyed object, so the refused texture was
        // destroyed, not leaked.
        Assert.True(texture == null);
    }

    [Fact]
    public void AuxiliaryDisplaysKeepOnlyTheBorrowedIconsUntilTheNextMainDisplay()
    {
        Game.LoadBoard();
        PlayableCard gravestone = Spawn(GameContent.UndeadCard, Merge);
        UpdateIcons(gravestone);
        PlayableCard nature = Spawn(GameContent.NatureCard, Latch);
        UpdateIcons(nature);
        // The gravestone's borrowed paper layer is drawn as an auxiliary display on camera 0:
        // merge icons shown, base hidden, name blank.
        gravestone.RenderCard();
        Frames.Run();
        Assert.Equal((false, true, ""), (Hidden(0, "MergeIcons_0"), Hidden(0, "Base"), Cameras[0].cardDisplayer.nameText.text));

        // The Nature card's main display restores the paper camera's display; its disk layer's
        // auxiliary display keeps only the latch icon.
        nature.RenderCard();
        Frames.Run();
        // Camera 0's base is visible again after Nature's main display. On camera 2 only the latch
        // icon shows; the base and the merge icons stay hidden.
        Assert.Equal((false, false, true, true), (Hidden(0, "Base"), Hidden(2, "LatchIcon"), Hidden(2, "Base"), Hidden(2, "MergeIcons_0")));
        Spawn(GameContent.TechCard);
        // A Tech spawn is a main display on camera 2, so the base comes back.
        Assert.False(Hidden(2, "Base"));
    }

    [Fact]
    public void GravestoneAndDiskCardsBorrowThePaperModelsMergeAndTotemIcons()
    {
        Game.LoadBoard();
        // Gravestone and disk cards both go through the same borrow path.
        foreach (string name in new[] { GameContent.UndeadCard, GameContent.TechCard })
        {
            PlayableCard card = Spawn(name, Merge, Totem);
            CardAbilityIcons own = card.AbilityIcons;
            // Captured before borrowing. The later tuple Equal compares lists and materials by
            // reference, so the card's own objects must not be replaced.
            var lists = (own.mergeIcons, own.totemIcons, own.emissiveTotemIcons, own.emissiveIconMat, own.totemIconMat);
            UpdateIcons(card);
            var manager = card.GetComponent<CardAnimationControllerManager>();
            Assert.True(manager.TryGetBorrowedAbilityIcons(out PaperRenderStatsLayer paper, out CardAbilityIcons borrowed));
            // The borrow adds a paper controller as the manager's last animation controller.
            Assert.IsType<PaperCardAnimationController>(manager.anims.Last());
            // Sharp comes from Merge and Flying from Totem, and Flying appears in both totem
            // lists.
            Assert.Equal((Ability.Sharp, Ability.Flying, Ability.Flying),
                (borrowed.mergeIcons[0].ability, borrowed.totemIcons[0].ability, borrowed.emissiveTotemIcons[0].ability));
            Assert.Equal(lists, (own.mergeIcons, own.totemIcons, own.emissiveTotemIcons, own.emissiveIconMat, own.totemIconMat));

            // Drawn as auxiliary, the paper model follows the active renderer.
            card.RenderCard();
            Frames.Run(3);
            // A paper layer drawn as auxiliary is not forced off on the card itself.
            Assert.False(paper.Renderer.forceRenderingOff);
            Transform active = card.Anim.cardRenderer.transform;
            // Moves the active renderer by (0.3, 0.2, 0) in its parent's space; the paper model
            // must follow after one frame.
            active.localPosition += new Vector3(0.3f, 0.2f, 0f);
            Frames.Run();
            // Expected position is the active renderer's position in card space, shifted 0.01 on
            // z, and also 0.36 down on y for a gravestone only.
            Vector3 expected = card.transform.InverseTransformPoint(active.position)
                - new Vector3(0f, card.Anim is GravestoneCardAnimationController ? 0.36f : 0f, 0.01f);
            Assert.True(Vector3.Distance(expected, card.transform.InverseTransformPoint(paper.transform.position)) < 1e-4f);

            // The borrowed icons respond only face up and while interaction is on.
            Assert.True(borrowed.totemIcons[0].interactionEnabled);
            // Turning the card's own interaction off must also switch off the borrowed icons.
            own.SetInteractionEnabled(false);
            Assert.False(borrowed.mergeIcons[0].interactionEnabled);
            own.SetInteractionEnabled(true);
            // Face down turns the borrowed icons off even while interaction is on.
            card.Anim.SetFaceDown(true, true);
            Assert.False(borrowed.emissiveTotemIcons[0].interactionEnabled);
            card.Anim.SetFaceDown(false, true);
            Assert.True(borrowed.mergeIcons[0].interactionEnabled);
        }

        // A Nature card with a latch mod gets a disk helper that lends its latch icon.
        PlayableCard nature = Spawn(GameContent.NatureCard, Latch);
        UpdateIcons(nature);
        DiskRenderStatsLayer disk = Layer<DiskRenderStatsLayer>(nature);
        AbilityIconInteractable latch = nature.AbilityIcons.latchIcon;
        // The latch icon sits under the enabled disk layer and keeps the mod's ability.
        Assert.Equal((true, true, Ability.Sharp), (disk.enabled, latch.transform.IsChildOf(disk.transform), latch.ability));
    }

    [Fact]
    public void BorrowPrefersAnEnabledPaperLayerThenAnEnabledCanvasLayer()
    {
        Game.LoadBoard();
        (string[] models, Type source)[] cases =
        [
            ([GameContent.NatureCard, GameContent.UndeadCard], typeof(PaperRenderStatsLayer)),
            ([GameContent.NatureCard, GameContent.WizardCard, GameContent.UndeadCard], typeof(CanvasRenderStatsLayer)),
        ];
        foreach (var (models, source) in cases)
        {
            PlayableCard card = Spawn(models[0]);
            // Each SetInfo leaves one controller per model, with no frames run in between.
            foreach (string model in models.Skip(1))
                card.SetInfo(GameContent.CardInfo(model));
            card.Info.Mods.Add(Merge);
            UpdateIcons(card);
            var manager = card.GetComponent<CardAnimationControllerManager>();
            Assert.True(manager.TryGetBorrowedAbilityIcons(out PaperRenderStatsLayer layer, out _));
            // The layer is an existing one: no controller was added.
            Assert.Equal((source, models.Length), (layer.GetType(), manager.anims.Count));
        }
    }

    [Fact]
    public void SettingsOffKeepTheCardsOwnIconsAndTechCardsKeepTheirLatch()
    {
        Game.LoadBoard();
        // The three switches are shared by later tests, so finally turns them back on even if an
        // assertion fails.
        try
        {
            Plugin.Config.UsingPaperMergeAbilities = Plugin.Config.UsingPaperTotemAbilities = Plugin.Config.UsingDiskLatchAbility = false;
            PlayableCard gravestone = Spawn(GameContent.UndeadCard, Merge, Totem);
            UpdateIcons(gravestone);
            // One controller means no paper controller was added for borrowing.
            Assert.Single(gravestone.GetComponent<CardAnimationControllerManager>().anims);
            // Brittle and the two modded abilities go to the card's own three-icon group.
            Assert.True(gravestone.AbilityIcons.defaultIconGroups[2].activeSelf);

            PlayableCard nature = Spawn(GameContent.NatureCard, Latch);
            UpdateIcons(nature);
            // With the disk latch switch off, a Nature card gets neither a disk layer nor a latch
            // icon.
            Assert.Null(nature.GetComponentInChildren<DiskRenderStatsLayer>(true));
            Assert.Null(nature.AbilityIcons.latchIcon);

            PlayableCard tech = Spawn(GameContent.TechCard, Latch);
            UpdateIcons(tech);
            // Tech cards keep their own latch icon whatever the switch says.
            Assert.Equal(Ability.Sharp, tech.AbilityIcons.latchIcon.ability);
        }
        finally
        {
            Plugin.Config.UsingPaperMergeAbilities = Plugin.Config.UsingPaperTotemAbilities = Plugin.Config.UsingDiskLatchAbility = true;
        }
    }
}
