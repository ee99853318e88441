/*
 * Checks that setting a card's info switches it among temple models: paper, gravestone, disk,
 * wizard and the giant variants. Each switch enables exactly one controller and one stats layer,
 * hides the old renderers and carries the renderer height across. Spawners must take each temple's
 * prefab as CardModelSelection.TryResolve maps it, yet keep a controller the plug-in doesn't know.
 * Layouts with two enabled controllers or layers must be left unmanaged, and live portrait layers
 * must go back to paper. Shows is the shared check after each switch. Tests that replace a
 * registered prefab restore it in finally.
 */
using DiskCardGame;
using DiskCardGame.Patches;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Renderer3D.Tests;

/// <summary>J4 (card model switching) and J5 (spawning with the temple's prefab).</summary>
[Collection("Game")]
public class ModelTests
{
    private static CardInfo Info(string name, bool giant = false)
    {
        CardInfo info = GameContent.CardInfo(name);
        // The Giant trait is the only giant marker these tests set, and TryResolve's giant rows
        // depend on it.
        if (giant) info.traits.Add(Trait.Giant);
        return info;
    }

    /// <summary>T is the card's one enabled controller; Card.Anim and Card.StatsLayer report it and its enabled layer.</summary>
    private static T Shows<T>(Card card, Type layer) where T : CardAnimationController
    {
        T anim = Assert.IsType<T>(card.Anim);
        // Filtering to enabled controllers matters because earlier models' controllers stay on the
        // card, disabled.
        Assert.Equal([anim], card.GetComponents<CardAnimationController>().Where(item => item.enabled));
        Assert.IsType(layer, card.StatsLayer);
        Assert.True(card.StatsLayer.enabled);
        return anim;
    }

    /// <summary>
    /// Compares by distance under 1e-3, since scales and rotations come out of float arithmetic.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void SetInfoSwitchesACardToEachTemplesModel()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Spawn(GameContent.NatureCard);
        Animator animator = card.GetComponent<Animator>();
        var paper = Shows<PaperCardAnimationController>(card, typeof(PaperRenderStatsLayer));
        // A height of 0.3 set here must reappear on every later model's renderer.
        paper.SetRendererYPos(0.3f);

        card.SetInfo(Info(GameContent.UndeadCard));
        var stone = Shows<GravestoneCardAnimationController>(card, typeof(GravestoneRenderStatsLayer));
        Near(new Vector3(0.635f, 0.635f, 0.2f), stone.cardRenderer.transform.localScale);
        Assert.Equal("GravestoneCardAnim", animator.runtimeAnimatorController.name);
        // The old model's renderer is hidden with forceRenderingOff rather than destroyed.
        Assert.True(paper.cardRenderer.forceRenderingOff);
        // Gravestone ability icons hang under the renderer's parent, while the disk's hang under
        // the disk renderer itself.
        Assert.True(card.AbilityIcons.transform.IsChildOf(stone.cardRenderer.transform.parent));
        Assert.Equal(0.3f, stone.cardRenderer.transform.localPosition.y, 3);

        card.SetInfo(Info(GameContent.TechCard));
        var disk = Shows<DiskCardAnimationController>(card, typeof(DiskRenderStatsLayer));
        Near(new Vector3(0.526f, 0.8f, 1f), disk.cardRenderer.transform.localScale);
        // The disk model runs with the animator disabled, and the wizard model turns it back on.
        Assert.False(animator.enabled);
        Assert.True(stone.cardRenderer.forceRenderingOff);
        Assert.True(card.AbilityIcons.transform.IsChildOf(disk.cardRenderer.transform));
        Assert.Equal(0.3f, disk.cardRenderer.transform.localPosition.y, 3);
        // The disk's Rails child renders only while the disk is enabled.
        Renderer rails = disk.cardRenderer.transform.Find("Rails").GetComponent<Renderer>();
        Assert.False(rails.forceRenderingOff);

        card.SetInfo(Info(GameContent.WizardCard));
        var wizard = Shows<WizardCardAnimationController>(card, typeof(CanvasRenderStatsLayer));
        Assert.True(animator.enabled);
        Assert.True(rails.forceRenderingOff);
        Assert.False(paper.StatsLayer.enabled);

        card.SetInfo(Info(GameContent.NatureCard));
        // Switching back reuses the same paper controller instance, restoring its animator
        // controller and keeping the height.
        Assert.Same(paper, Shows<PaperCardAnimationController>(card, typeof(PaperRenderStatsLayer)));
        Assert.False(wizard.StatsLayer.enabled);
        Assert.Equal("Card", animator.runtimeAnimatorController.name);
        Assert.Equal(0.3f, paper.cardRenderer.transform.localPosition.y, 3);
    }

    [Fact]
    public void GiantSelectableAndWizardCardsTakeTheirVariantOfTheModel()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Spawn(GameContent.NatureCard);
        card.SetInfo(Info(GameContent.GiantCard));
        var giant = Shows<GiantCardAnimationController>(card, typeof(PaperRenderStatsLayer));
        Near(new Vector3(4.4f, 2.1f, 1f), giant.cardRenderer.transform.localScale);
        // The giant renderer is scaled 4.4 by 2.1 and shifted -1.67 on x.
        Assert.Equal(-1.67f, giant.cardRenderer.transform.localPosition.x, 3);
        Assert.Equal("Card_Giant", card.GetComponent<Animator>().runtimeAnimatorController.name);

        PlayableCard tech = Game.Spawn(GameContent.TechCard);
        tech.SetInfo(Info(GameContent.TechCard, giant: true));
        Shows<GiantDiskCardAnimationController>(tech, typeof(DiskRenderStatsLayer));

        SelectableCard selectable = Object.FindObjectOfType<SelectableCardArray>().CreateAndPlaceCard(Info(GameContent.NatureCard), Vector3.zero);
        selectable.SetInfo(Info(GameContent.TechCard));
        var disk = Shows<DiskCardAnimationController>(selectable, typeof(DiskRenderStatsLayer));
        // On a selectable card the disk renderer becomes the animation parent, with a fixed (0,
        // -180, 90) rotation offset.
        Assert.Same(disk.cardRenderer.transform, selectable.animationParent);
        Near(new Vector3(0f, -180f, 90f), selectable.localRotationOffset);

        // A playable wizard turned to paper: the paper model is built on the wizard's renderer.
        PlayableCard mage = Game.Spawn(GameContent.WizardCard);
        var wizard = Shows<WizardCardAnimationController>(mage, typeof(CanvasRenderStatsLayer));
        mage.SetInfo(Info(GameContent.NatureCard));
        var paper = Shows<PaperCardAnimationController>(mage, typeof(PaperRenderStatsLayer));
        // The paper model reuses the wizard's renderer, which also carries the stats layer. Damage
        // particles move under the damage marks and dust under that renderer.
        Assert.Same(wizard.cardRenderer, paper.cardRenderer);
        Assert.Same(wizard.cardRenderer.gameObject, mage.StatsLayer.gameObject);
        Assert.True(paper.damageParticles.transform.IsChildOf(paper.damageMarks.transform));
        Assert.True(paper.dustParticles.transform.IsChildOf(wizard.cardRenderer.transform));
    }

    [Fact]
    public void SpawnersUseTheTemplesPrefabButKeepAnotherModsController()
    {
        Game.LoadBoard(GameContent.NatureBoard);
        // Clone names show which prefab each spawn was built from.
        Assert.Equal("PlayableCard_Grimora(Clone)", Game.Spawn(GameContent.UndeadCard).name);
        Assert.Equal("PlayableCard_Part3(Clone)", Game.Spawn(GameContent.TechCard).name);
        Assert.Equal("PlayableCard_Magnificus(Clone)", Game.Spawn(GameContent.WizardCard).name);
        Assert.Equal("PlayableCard_Giant(Clone)", Game.Spawn(GameContent.GiantCard).name);
        SelectableCardArray array = Object.FindObjectOfType<SelectableCardArray>();
        Assert.Equal("SelectableCard_Part3(Clone)", array.CreateAndPlaceCard(Info(GameContent.TechCard), Vector3.zero).name);

        // The game's selectable prefab, given a controller the plug-in doesn't know.
        const string path = "Prefabs/Cards/SelectableCard";
        GameObject original = Resources.Load<GameObject>(path), modded = Object.Instantiate(original);
        // Deactivating first defers Awake on the added controller until the prefab is rebuilt.
        modded.SetActive(false);
        PaperCardAnimationController known = modded.GetComponent<PaperCardAnimationController>();
        modded.AddComponent<ModdedCardAnimationController>().cardRenderer = known.cardRenderer;
        // DestroyImmediate removes the paper controller at once, so only the modded one remains
        // when the object is reactivated.
        Object.DestroyImmediate(known);
        modded.SetActive(true);
        modded.name = "Modded";
        // Loads of this path now return the modded prefab until the finally block registers the
        // original again.
        Resources.Register(path, modded);
        try
        {
            array.selectableCardPrefab = modded;
            SelectableCard card = array.CreateAndPlaceCard(Info(GameContent.TechCard), Vector3.zero);
            Assert.Equal("Modded(Clone)", card.name);
            // The unknown controller survives the switch to tech instead of being replaced by a
            // disk one.
            Assert.IsType<ModdedCardAnimationController>(card.Anim);
        }
        finally
        {
            Resources.Register(path, original);
        }
    }

    [Fact]
    public void TryResolveFollowsTheTempleTableAndCountsGiantsOnlyWhenPlayable()
    {
        (CardTemple temple, bool giant, bool playable, Type anim, string prefab)[] table =
        [
            (CardTemple.Nature, true, true, typeof(GiantCardAnimationController), "PlayableCard_Giant"),
            (CardTemple.Nature, true, false, typeof(PaperCardAnimationController), "SelectableCard"),
            (CardTemple.Undead, false, false, typeof(GravestoneCardAnimationController), "SelectableCard_Grimora"),
            (CardTemple.Tech, true, true, typeof(GiantDiskCardAnimationController), "PlayableCard_Part3"),
            (CardTemple.Wizard, false, true, typeof(WizardCardAnimationController), "PlayableCard_Magnificus"),
            (CardTemple.Wizard, false, false, typeof(WizardCardAnimationController), "SelectableCard"),
        ];
        foreach (var row in table)
        {
            CardInfo info = Info(GameContent.NatureCard, row.giant);
            info.temple = row.temple;
            Assert.True(CardModelSelection.TryResolve(info, row.playable, out Type anim, out string path));
            Assert.Equal((row.anim, "Prefabs/Cards/" + row.prefab), (anim, path));
        }

        CardInfo unmapped = Info(GameContent.NatureCard);
        // A temple value with no table entry and a null info both make TryResolve return false.
        unmapped.temple = (CardTemple)99;
        Assert.False(CardModelSelection.TryResolve(unmapped, true, out _, out _));
        Assert.False(CardModelSelection.TryResolve(null, true, out _, out _));
    }

    [Fact]
    public void LayoutsTheManagerCannotDriveAreLeftAlone()
    {
        Game.LoadBoard();
        // Two enabled controllers: no manager, the card keeps its model.
        GameObject twoAnims = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/PlayableCard"));
        // The object is kept inactive until the second controller has its renderer, so both are
        // enabled when Awake runs.
        twoAnims.SetActive(false);
        PaperCardAnimationController paper = twoAnims.GetComponent<PaperCardAnimationController>();
        twoAnims.AddComponent<WizardCardAnimationController>().cardRenderer = paper.cardRenderer;
        twoAnims.SetActive(true);
        PlayableCard card = twoAnims.GetComponent<PlayableCard>();
        card.SetInfo(Info(GameContent.UndeadCard));
        // Two enabled controllers mean no manager is added, so SetInfo leaves the paper model in
        // place.
        Assert.Null(card.GetComponent<CardAnimationControllerManager>());
        Assert.Same(paper, card.Anim);

        // A managed card whose layout turns unsupported (two enabled layers on one renderer)
        // stops switching, and stays stopped once the layout is mended.
        PlayableCard managed = Game.Spawn(GameContent.NatureCard);
        // A second enabled layer on the renderer makes the layout unsupported, so the switch to
        // tech is refused.
        var extra = managed.Anim.cardRenderer.gameObject.AddComponent<GravestoneRenderStatsLayer>();
        managed.SetInfo(Info(GameContent.TechCard));
        Assert.IsType<PaperCardAnimationController>(managed.Anim);
        Object.DestroyImmediate(extra);
        managed.SetInfo(Info(GameContent.TechCard));
        // Even with the extra layer gone, no disk layer exists, including inactive children.
        Assert.Null(managed.GetComponentInChildren<DiskRenderStatsLayer>(true));
    }

    [Fact]
    public void LivePortraitLayerGoesBackToPaperUnlessTheNewInfoKeepsThePortrait()
    {
        Game.LoadBoard();
        GameObject portrait = new("AnimatedPortrait");
        CardInfo Animated(CardAppearanceBehaviour.Appearance appearance)
        {
            CardInfo info = Info(GameContent.NatureCard);
            info.appearanceBehaviour.Add(appearance);
            info.animatedPortrait = portrait;
            return info;
        }

        PlayableCard card = Game.Spawn(GameContent.NatureCard);
        card.SetInfo(Animated(CardAppearanceBehaviour.Appearance.AnimatedPortrait));
        var live = Assert.IsType<RenderLiveStatsLayer>(card.StatsLayer);
        // The same live appearance again keeps the existing layer instance.
        card.SetInfo(Animated(CardAppearanceBehaviour.Appearance.AnimatedPortrait));
        Assert.Same(live, card.StatsLayer);

        card.SetInfo(Info(GameContent.NatureCard));
        // Plain info returns to an enabled PaperRenderStatsLayer and clears the AnimatedPortrait
        // component and the portrait render fields.
        Assert.Equal(typeof(PaperRenderStatsLayer), card.StatsLayer.GetType());
        Assert.True(card.StatsLayer.enabled);
        Assert.Null(card.GetComponent<AnimatedPortrait>());
        Assert.Null(card.RenderInfo.prefabPortrait);
        Assert.False(card.RenderInfo.hidePortrait);

        // A giant live layer also gives back the giant base texture and abilities offset, on a
        // switch to another model too.
        card.SetInfo(Animated(CardAppearanceBehaviour.Appearance.GiantAnimatedPortrait));
        Assert.True(Assert.IsType<RenderLiveStatsLayer>(card.StatsLayer).Giant);
        // Switching to a gravestone removes the live layer and clears the giant base texture
        // override and abilities offset.
        card.SetInfo(Info(GameContent.UndeadCard));
        Assert.Null(card.GetComponentInChildren<RenderLiveStatsLayer>(true));
        Assert.Null(card.RenderInfo.baseTextureOverride);
        Assert.Equal(Vector2.zero, card.RenderInfo.defaultAbilitiesOffset);
    }
}

/// <summary>A controller from another mod, which the plug-in doesn't know.</summary>
public class ModdedCardAnimationController : PaperCardAnimationController;
