/*
 * Checks that a card whose animation controller belongs to one model, such as a gravestone or a
 * wizard, passes effects to hidden disk or paper helper controllers on the same card. It also
 * checks that each forward obeys its config switch and that guards let models without certain
 * parts pass. Tests place or spawn cards, call controller methods and advance frames by simulated
 * seconds. They then inspect helper components, the shared animator's trigger history, particles,
 * markers and the sounds the audio controller records. Each timed check is read between two frame
 * runs, so that it brackets a known moment.
 */
using DiskCardGame;
using DiskCardGame.Patches;
using UnityEngine;
using Xunit;

namespace Renderer3D.Tests;

/// <summary>J8: effects of one model carried to a card showing another, and the guards around them.</summary>
[Collection("Game")]
public class EffectTests
{
    /// <summary>
    /// Counts how many times the animator recorded this trigger.
    /// </summary>
    static int Count(Animator animator, string trigger) => animator.TriggerHistory.Count(t => t == trigger);

    [Fact]
    public void GravestoneCardPlaysDiskAndPaperEffectsThroughHiddenHelpers()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Place(GameContent.UndeadCard, 0);
        var stone = (GravestoneCardAnimationController)card.Anim;

        stone.SetShielded(true);
        var disk = card.GetComponent<DiskCardAnimationController>();
        // The game spawns the fuse with its renderers off.
        foreach (Renderer r in disk.fuseParent.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
        stone.SetOverclocked(true);
        stone.SetExplosive(true);
        stone.ShowLatchAbility();
        Assert.All(new[] { disk.shieldParent, disk.overclockedParent, disk.fuseParent, disk.latchParent }, part => Assert.True(part.activeSelf));
        Assert.All(disk.fuseParent.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));

        stone.PlayLandOnBoardEffects();
        stone.PlaySacrificeParticles();
        stone.SetMarkedForSacrifice(true);
        stone.SetSacrificeHoverMarkerShown(true);
        var paper = card.GetComponent<PaperCardAnimationController>();
        Assert.True(paper.dustParticles.isPlaying && paper.sacrificeParticles.isPlaying);
        Assert.True(stone.sacrificeMarker == paper.sacrificeMarker && stone.sacrificeMarker.activeSelf);
        Assert.True(stone.sacrificeHoveringMarker == paper.sacrificeHoveringMarker && stone.sacrificeHoveringMarker.activeSelf);
        // Both helpers stay disabled, and the gravestone stays the card's Anim, while they carry
        // its effects.
        Assert.False(disk.enabled || paper.enabled);
        Assert.Same(stone, card.Anim);

        stone.FakeFlipFacedown();
        Assert.All(card.GetComponents<CardAnimationController>(), a => Assert.True(a.FaceDown));
        stone.SetFaceDown(false);
        Assert.All(card.GetComponents<CardAnimationController>(), a => Assert.False(a.FaceDown));

        AudioController.Instance.played.Clear();
        stone.PlaySacrificeSound();
        // Exactly one sound plays, at the card's position.
        Assert.Equal(("sacrifice_default", card.transform.position), AudioController.Instance.played.Select(p => (p.Sound, p.Position)).Single());

        // The negation effect lights 0.95 s after the 0.25 s flip.
        stone.StartCoroutine(stone.FlipInAir());
        // The flip takes 0.25 s and the light comes 0.95 s later, at 1.2 s, so it is still off at
        // 1.1 s and on by 1.3 s.
        Frames.RunSeconds(1.1f);
        Assert.False(stone.negationLight.activeSelf);
        Frames.RunSeconds(0.2f);
        Assert.True(stone.negationLight.activeSelf);

        // Leaving the board hides the latch.
        stone.ExitBoard(0.1f, Vector3.up);
        Frames.RunSeconds(0.3f);
        Assert.False(disk.latchParent.activeSelf);

        // Permadeath: the clip lifts the card over 0.83 s, the death follows at 1.07 s.
        Animator animator = card.GetComponent<Animator>();
        Vector3 start = card.transform.localPosition;
        paper.SetMarkedForFishHook(true);
        stone.PlayPermaDeathAnimation();
        Frames.RunSeconds(1f);
        // At 1.0 s the lift, which lasts 0.83 s, is complete at 0.3 units, and the death, due at
        // 1.07 s, has not started.
        Assert.Equal(0.3f, card.transform.localPosition.y - start.y, 3);
        Assert.Equal(0, Count(animator, "death_right") + Count(animator, "death_left"));
        Frames.RunSeconds(0.1f);
        // By 1.1 s exactly one death trigger has fired, to whichever side was chosen.
        Assert.Equal(1, Count(animator, "death_right") + Count(animator, "death_left"));
        Assert.False(paper.fishHookMarker.activeSelf);
        Assert.True(paper.deathAnimationStarted);
    }

    /// <summary>
    /// Each entry pairs a config field's name, the call that would forward an effect, and the
    /// helper type that forward would add.
    /// </summary>
    public static TheoryData<string, Action<CardAnimationController>, Type> Forwards => new()
    {
        { nameof(Plugin.Config.UsingDiskShielded), a => a.SetShielded(true), typeof(DiskCardAnimationController) },
        { nameof(Plugin.Config.UsingDiskOverclocked), a => a.SetOverclocked(true), typeof(DiskCardAnimationController) },
        { nameof(Plugin.Config.UsingDiskExplosive), a => a.SetExplosive(true), typeof(DiskCardAnimationController) },
        { nameof(Plugin.Config.UsingDiskLatchAbility), a => a.ShowLatchAbility(), typeof(DiskCardAnimationController) },
        { nameof(Plugin.Config.UsingPaperDustParticles), a => a.PlayLandOnBoardEffects(), typeof(PaperCardAnimationController) },
        { nameof(Plugin.Config.UsingPaperSacrificeParticles), a => a.PlaySacrificeParticles(), typeof(PaperCardAnimationController) },
    };

    [Theory]
    [MemberData(nameof(Forwards))]
    public void EachForwardStopsWhenItsSettingIsOff(string setting, Action<CardAnimationController> effect, Type helper)
    {
        // A static field, so both SetValue calls pass null as the instance.
        var field = typeof(Plugin.Config).GetField(setting);
        Game.LoadBoard();
        PlayableCard card = Game.Place(GameContent.UndeadCard, 0);
        field.SetValue(null, false);
        try
        {
            effect(card.Anim);
            Assert.Null(card.GetComponent(helper));
        }
        finally
        {
            // Reset to true even on failure, so later tests run with the forward switched on.
            field.SetValue(null, true);
        }
    }

    [Fact]
    public void WizardWithoutPortraitPassesItsAnimationsToAPaperHelper()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Spawn(GameContent.GreenMage);
        var wizard = (WizardCardAnimationController)card.Anim;
        Animator animator = card.GetComponent<Animator>();
        AudioController.Instance.played.Clear();
        // Both riffle sounds are played by the wizard itself, before any helper exists.
        wizard.PlayRiffleSound();
        wizard.PlayQuickRiffleSound();
        Assert.Equal(["card", "cardquick"], AudioController.Instance.played.Select(p => p.Sound));

        // Hovering is what adds the paper helper to this wizard.
        wizard.SetHovering(true);
        var paper = card.GetComponent<PaperCardAnimationController>();
        Assert.NotNull(paper);
        wizard.PlayTransformAnimation();
        wizard.PlayJumpAnimation();
        wizard.PlayAttackInAirAnimation();
        wizard.StartCoroutine(wizard.FlipInAir());
        // Waits 0.6 s for the flip coroutine to reach its trigger.
        Frames.RunSeconds(0.6f);
        // The card's and its paper helper's calls both reach the shared animator.
        Assert.All(new[] { "transform", "jump", "attack_in_air", "flip_in_air" }, t => Assert.Equal(2, Count(animator, t)));

        // The hit goes to the card's animator while it lives, without a portrait to call.
        wizard.PlayHitAnimation();
        card.Dead = true;
        // Once the card is dead, a hit sets no trigger, so the count stays at 1.
        wizard.PlayHitAnimation();
        Assert.Equal(1, Count(animator, "take_hit"));

        // Every paper layer starts bendable; the death must clear only the paper helper's layer
        // and leave the canvas layer bendable.
        foreach (PaperRenderStatsLayer layer in card.GetComponentsInChildren<PaperRenderStatsLayer>(true)) layer.SetBendable(true);
        paper.SetMarkedForFishHook(true);
        wizard.PlayDeathAnimation();
        Assert.False(paper.fishHookMarker.activeSelf);
        Assert.True(paper.deathAnimationStarted);
        Assert.False(((PaperRenderStatsLayer)paper.StatsLayer).bendable);
        Assert.True(card.GetComponentInChildren<CanvasRenderStatsLayer>(true).bendable);

        // A wizard with a portrait animates through it alone.
        PlayableCard withPortrait = Game.Place(GameContent.GreenMage, 2);
        withPortrait.Anim.SetHovering(true);
        withPortrait.Anim.PlayJumpAnimation();
        // The placed wizard gets no paper helper at all.
        Assert.Null(withPortrait.GetComponent<PaperCardAnimationController>());
    }

    [Fact]
    public void FlipStateReachesTheHiddenModels()
    {
        Game.LoadBoard();
        PlayableCard beast = Game.Place(GameContent.NatureCard, 0);
        beast.Anim.SetShielded(true);
        var disk = beast.GetComponent<DiskCardAnimationController>();
        beast.Anim.SetCardRendererFlipped(true);
        // A flip turns the right axis below the horizontal, so its y goes negative.
        Assert.True((disk.cardRenderer.transform.localRotation * Vector3.right).y < 0f);

        // A gravestone without its arm skips its own flip; its hidden models lie unflipped.
        PlayableCard grave = Game.Place(GameContent.UndeadCard, 1);
        var stone = (GravestoneCardAnimationController)grave.Anim;
        stone.SetShielded(true);
        var graveDisk = grave.GetComponent<DiskCardAnimationController>();
        graveDisk.SetCardRendererFlipped(true);
        stone.armAnim = null;
        stone.SetCardRendererFlipped(true);
        // With no arm, the stone's call still sets its hidden disk model unflipped, even though
        // the helper was flipped directly just before.
        Assert.True((graveDisk.cardRenderer.transform.localRotation * Vector3.right).y > 0f);
    }

    [Fact]
    public void GuardsLetModelsWithoutPartsPass()
    {
        Game.LoadBoard();
        var exceptions = new List<string>();
        Application.LogCallback log = (text, _, type) => { if (type == LogType.Exception) exceptions.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            // A 3D controller without a renderer skips its Awake.
            new GameObject("Bare").AddComponent<PaperCardAnimationController>();

            // A disk's hit in a scene without table effects.
            PlayableCard tech = Game.Place(GameContent.TechCard, 1);
            // Removed so the disk's hit runs in a scene with no table effects; an exception would
            // be caught by the log callback.
            UnityEngine.Object.DestroyImmediate(TableVisualEffectsManager.Instance.gameObject);
            tech.Anim.PlayHitAnimation();

            // The gravestone death of a card that is not a PlayableCard takes one branch of a roll
            // that would have gone the other way.
            var selectable = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/SelectableCard_Grimora"));
            var selectableStone = selectable.GetComponent<GravestoneCardAnimationController>();
            // Picks the first seed whose first two Random.value draws are both below 0.5, so the
            // death's random rolls are fixed.
            int seed = Enumerable.Range(0, 100).First(s => { UnityEngine.Random.InitState(s); return UnityEngine.Random.value < 0.5f && UnityEngine.Random.value < 0.5f; });
            UnityEngine.Random.InitState(seed);
            selectableStone.PlayDeathAnimation();
            Frames.RunSeconds(0.6f);
            Assert.Equal(["death_right"], selectable.GetComponent<Animator>().TriggerHistory);
            // The stone's renderer is tipped 90 degrees about x when it falls.
            Assert.Equal(90f, selectableStone.cardRenderer.transform.localEulerAngles.x, 1);
            Assert.True(selectableStone.deathParticles.isPlaying);

            // A gravestone that dies on the board falls before it leaves its slot.
            PlayableCard grave = Game.Place(GameContent.UndeadCard, 2);
            var stone = (GravestoneCardAnimationController)grave.Anim;
            BoardManager.Instance.StartCoroutine(grave.Die(false));
            // At 0.45 s the stone has fallen while the card is still on the board.
            Frames.RunSeconds(0.45f);
            Assert.Equal(90f, stone.cardRenderer.transform.localEulerAngles.x, 1);
            Assert.True(stone.deathParticles.isPlaying);
            Frames.RunSeconds(1f);
            // Unity's equality treats a destroyed object as null, so this checks that the card was
            // destroyed.
            Assert.True(grave == null);
            Assert.Empty(exceptions);
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
    }

    [Fact]
    public void PaperDeathBendsThePlainLayerNotTheCanvas()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Spawn(GameContent.GreenMage);
        // A wizard spawned and then given a plain card's info, so it carries both a canvas layer
        // and a paper layer.
        card.SetInfo(GameContent.CardInfo(GameContent.NatureCard));
        var paper = Assert.IsType<PaperCardAnimationController>(card.Anim);
        foreach (PaperRenderStatsLayer layer in card.GetComponentsInChildren<PaperRenderStatsLayer>(true)) layer.SetBendable(false);
        // Every paper layer starts unbendable; the death must set only the paper controller's own
        // layer bendable and leave the canvas layer alone.
        paper.PlayDeathAnimation();
        Assert.True(((PaperRenderStatsLayer)paper.StatsLayer).bendable);
        Assert.False(card.GetComponentInChildren<CanvasRenderStatsLayer>(true).bendable);
    }
}
