/*
 * Checks that a wizard card gets a 3D portrait parented to the WizardBattlePortraitSlot of its
 * card slot. The portrait must follow the card through reassignment, clockwise rotation and strafe
 * swaps, play "death", and be destroyed when the card dies. Attacks fire one projectile and call
 * the impact callback once. Assign starts the board's AssignCardToSlot coroutine and advances
 * frames, since summoning finishes over several frames. AssertPortraitIn checks the slot's record,
 * the parent and the active state together. Further tests cover queue frames, a death for a slot
 * showing another portrait, and impact tracking across two callbacks.
 */
using DiskCardGame;
using UnityEngine;
using Xunit;

namespace Renderer3D.Tests;

/// <summary>J10 wizard portraits follow their cards; J11 portrait motion and attacks.</summary>
[Collection("Game")]
public class PortraitTests
{
    private static BoardManager Board => BoardManager.Instance;

    private static WizardBattlePortraitSlot PortraitSlot(CardSlot slot) =>
        WizardPortraitSlotManager.Instance.GetPortraitSlotForCardSlot(slot);

    /// <summary>
    /// Casts the card's controller, so it only works for cards whose enabled model is the wizard.
    /// </summary>
    private static WizardBattle3DPortrait PortraitOf(PlayableCard card) =>
        ((WizardCardAnimationController)card.Anim).WizardPortrait;

    /// <summary>
    /// Ten frames by default; first summons pass 40 to let the portrait appear.
    /// </summary>
    private static void Assign(PlayableCard card, CardSlot slot, int frames = 10)
    {
        Board.StartCoroutine(Board.AssignCardToSlot(card, slot));
        Frames.Run(frames);
    }

    private static void AssertPortraitIn(CardSlot slot, WizardBattle3DPortrait portrait)
    {
        // Unity's overloaded != treats a destroyed portrait as null, which a plain null check
        // would miss.
        Assert.True(portrait != null);
        Assert.Same(portrait, PortraitSlot(slot).WizardPortrait);
        Assert.Same(PortraitSlot(slot).transform, portrait.transform.parent);
        Assert.True(portrait.gameObject.activeSelf);
    }

    [Fact]
    public void J10_PortraitIsSummonedInItsSlotMovesWithItsCardAndDiesWithIt()
    {
        Game.LoadBoard();
        PlayableCard card = Game.Spawn(GameContent.GreenMage);
        // The Sharp ability lives only on a temporary mod, not on the card's info.
        card.temporaryMods.Add(new CardModificationInfo { abilities = { Ability.Sharp } });
        Assign(card, Board.playerSlots[1], 40);
        WizardBattle3DPortrait portrait = PortraitOf(card);
        WizardBattlePortraitSlot first = PortraitSlot(Board.playerSlots[1]);
        AssertPortraitIn(Board.playerSlots[1], portrait);
        Assert.StartsWith("Wizard3DPortrait_GreenMage", portrait.name);
        Assert.True(first.statsPanelParent.gameObject.activeSelf);
        // The temporary mod's ability shows, though the card's info has none.
        Assert.Equal([true, false, false], first.abilityIconRenderers.Select(icon => icon.enabled));
        // While the portrait shows, the card's own renderer is hidden.
        Assert.True(((WizardCardAnimationController)card.Anim).cardRenderer.forceRenderingOff);
        // A card without a portrait prefab gets the glitched one.
        Assert.StartsWith("Wizard3DPortrait_Glitched", PortraitOf(Game.Place(GameContent.BlueMage, 0, false)).name);

        // Moving to slot 3 must empty the first portrait slot and hide its stats panel.
        Assign(card, Board.playerSlots[3]);
        AssertPortraitIn(Board.playerSlots[3], portrait);
        Assert.Null(first.WizardPortrait);
        Assert.False(first.statsPanelParent.gameObject.activeSelf);

        Board.StartCoroutine(card.Die(false));
        // "death" is triggered before the coroutine's first yield.
        Assert.Contains("death", portrait.anim.TriggerHistory);
        Frames.Run(60);
        Assert.Null(Board.playerSlots[3].Card);
        Assert.Null(PortraitSlot(Board.playerSlots[3]).WizardPortrait);
        // Checked with Unity's == so the destroyed portrait reads as null.
        Assert.True(portrait == null);
    }

    [Fact]
    public void J11_MagePortraitFiresOneProjectileFromItsHandAtTheTargetPortrait()
    {
        Game.LoadBoard();
        PlayableCard mage = Game.Place(GameContent.GreenMage, 0);
        // The opponent mage sits opposite in slot 0, so its portrait is the target.
        WizardBattle3DPortrait target = PortraitOf(Game.Place(GameContent.OrangeMage, 0, false));
        Frames.Run(30);
        var anim = (WizardCardAnimationController)mage.Anim;
        WizardBattle3DPortrait portrait = anim.WizardPortrait;
        Assert.NotNull(portrait.GetComponent<MagePortraitMotion>());
        // Projectiles start from the right-hand bone, and the animator sits under a
        // MageCombatMotion parent.
        Assert.Equal("Bip01RHand", portrait.projectileSpawnPoint.name);
        Assert.Equal("MageCombatMotion", portrait.anim.transform.parent.name);

        var sounds = AudioController.Instance.played;
        sounds.Clear();
        int impacts = 0;
        anim.PlayAttackAnimation(false, Board.opponentSlots[0], () => impacts++);
        // For six frames no sound plays, and the cast comes on the seventh, from the spawn point.
        Frames.Run(6);
        Assert.Empty(sounds);
        Frames.Run(1);
        Renderer projectile = Assert.Single(UnityEngine.Object.FindObjectsOfType<Renderer>(),
            renderer => renderer.name.StartsWith("Wizard3DProjectile"));
        Assert.Equal(GameColors.Instance.brightBlue, projectile.material.color);
        Assert.Equal(("wizard_cast", portrait.projectileSpawnPoint.position), (sounds[0].Sound, sounds[0].Position));
        Assert.True(anim.DoingAttackAnimation);
        Frames.Run(30);
        // After impact the callback has run once and the attack flag is cleared. The impact sound
        // plays at the target portrait's impact point.
        Assert.Equal(1, impacts);
        Assert.False(anim.DoingAttackAnimation);
        Assert.Equal(target.ProjectileImpactPoint, sounds.Single(sound => sound.Sound == "wizard_projectileimpact").Position);
    }

    [Fact]
    public void WizardWithoutPortraitFiresOneProjectileFromItsRendererOrImpactsAtOnceWithoutTarget()
    {
        Game.LoadBoard();
        PlayableCard target = Game.Place(GameContent.NatureCard, 0, false);
        // A spawned, unplaced wizard has no portrait, so the projectile starts at once from its
        // renderer's bounds centre.
        var wizard = (WizardCardAnimationController)Game.Spawn(GameContent.OrangeMage).Anim;
        wizard.transform.position = new Vector3(3f, 1f, 2f);
        int impacts = 0;
        wizard.PlayAttackAnimation(false, target.Slot, () => impacts++);
        Renderer projectile = Resources.FindObjectsOfTypeAll<Renderer>().Single(r => r.name == "Wizard3DProjectile(Clone)");
        Assert.Equal(wizard.cardRenderer.bounds.center, projectile.transform.position);
        Assert.Equal(GameColors.Instance.gold, projectile.material.color);
        Frames.Run(30);
        Assert.Equal(1, impacts);
        // With no target slot, the callback runs before PlayAttackAnimation returns, bringing the
        // count to 2 without advancing frames.
        wizard.PlayAttackAnimation(false, null, () => impacts++);
        Assert.Equal(2, impacts);
    }

    [Fact]
    public void TemporaryMoves_RotationAndStrafeCarryEachCardsOwnPortrait()
    {
        Game.LoadBoard();
        PlayableCard edge = Game.Place(GameContent.OrangeMage, 0);
        PlayableCard a = Game.Place(GameContent.GreenMage, 1);
        PlayableCard b = Game.Place(GameContent.BlueMage, 2);
        Frames.Run(30);
        var portraits = new[] { edge, a, b }.ToDictionary(card => card, PortraitOf);

        // Clockwise: the card in player slot 0 goes to opponent slot 0, and slots 1 and 2 shift
        // down by one.
        Board.StartCoroutine(Board.MoveAllCardsClockwise());
        Frames.Run(60);
        AssertPortraitIn(Board.opponentSlots[0], portraits[edge]);
        AssertPortraitIn(Board.playerSlots[0], portraits[a]);
        AssertPortraitIn(Board.playerSlots[1], portraits[b]);

        // b swaps with a: the displaced card's portrait waits for it instead of being released.
        b.gameObject.AddComponent<StrafeSwap>().movingLeft = true;
        // b moves into slot 0 while a, the displaced card, lands in slot 1 with its own portrait.
        Board.StartCoroutine(b.GetComponent<StrafeSwap>().DoStrafe(Board.playerSlots[0], Board.playerSlots[2]));
        Frames.Run(60);
        AssertPortraitIn(Board.playerSlots[0], portraits[b]);
        AssertPortraitIn(Board.playerSlots[1], portraits[a]);
        // Including inactive ones, exactly three portraits exist, so none was duplicated or lost.
        Assert.Equal(3, WizardPortraitSlotManager.Instance.GetComponentsInChildren<WizardBattle3DPortrait>(true).Length);
    }

    [Fact]
    public void QueuedFrame_ClosesForItsOwnCardWithoutASecondSummon()
    {
        Game.LoadBoard();
        CardSlot slot = Board.opponentSlots[2];
        WizardBattlePortraitSlot portraitSlot = PortraitSlot(slot);
        PlayableCard card = Game.Spawn(GameContent.OrangeMage);
        Board.QueueCardForSlot(card, slot);
        // Queuing the card shows the slot's queue frame.
        Assert.True(portraitSlot.queueCardParent.gameObject.activeSelf);
        AudioController.Instance.played.Clear();
        Assign(card, slot, 40);
        Assert.False(portraitSlot.queueCardParent.gameObject.activeSelf);
        WizardBattle3DPortrait portrait = Assert.Single(portraitSlot.GetComponentsInChildren<WizardBattle3DPortrait>(true));
        // Outside a Magnificus save the view stays free; without a duel disk the board plays the sound.
        Assert.Equal((View.Default, ViewLockState.Unlocked), (ViewManager.Instance.CurrentView, ViewManager.Instance.Controller.LockState));
        Assert.Contains(("dueldisk_card_played", MixerGroup.TableObjectsSFX, Board.transform.position), AudioController.Instance.played);

        // Resolving again, the card already has its portrait: a frame showing another card stays,
        // a frame showing this card closes, and no portrait is added.
        Board.QueueCardForSlot(Game.Spawn(GameContent.BlueMage), slot);
        Assign(card, slot, 40);
        Assert.Equal("shown", portraitSlot.queueCardAnim.CurrentState);
        Board.QueueCardForSlot(card, slot);
        // Once this card is queued, resolving it hides the frame and keeps the same single
        // portrait.
        Assign(card, slot, 40);
        Assert.Equal("hidden", portraitSlot.queueCardAnim.CurrentState);
        Assert.Same(portrait, Assert.Single(portraitSlot.GetComponentsInChildren<WizardBattle3DPortrait>(true)));
    }

    [Fact]
    public void DeathResponse_IgnoresACardWhoseSlotNowShowsAnotherPortrait()
    {
        Game.LoadBoard();
        PlayableCard dying = Game.Place(GameContent.GreenMage, 2);
        PlayableCard other = Game.Place(GameContent.OrangeMage, 3);
        Frames.Run(30);
        WizardBattle3DPortrait kept = PortraitOf(other);
        // Slot 2 now shows the other card's portrait while the first card still dies.
        Assign(other, Board.playerSlots[2]);
        Board.StartCoroutine(dying.Die(false));
        Frames.Run(60);
        AssertPortraitIn(Board.playerSlots[2], kept);
        // The death response skips this slot because its portrait belongs to another card.
        Assert.DoesNotContain("death", kept.anim.TriggerHistory);
    }

    [Fact]
    public void TrackImpact_CallsBackOnceAndClearsTheAttackFlagAfterTheLastImpact()
    {
        Game.LoadBoard();
        var anim = (WizardCardAnimationController)Game.Place(GameContent.GreenMage, 0).Anim;
        Frames.Run(30);
        var motion = anim.WizardPortrait.GetComponent<MagePortraitMotion>();
        int first = 0, second = 0;
        // Each TrackImpact wrapper counts toward the attack flag.
        Action firstImpact = motion.TrackImpact(anim, () => first++);
        Action secondImpact = motion.TrackImpact(anim, () => second++);
        firstImpact();
        // A second call of the same wrapper does not reach its callback again.
        firstImpact();
        Assert.Equal(1, first);
        Assert.True(anim.DoingAttackAnimation);
        secondImpact();
        Assert.Equal(1, second);
        // The attack flag clears only once every tracked impact has fired.
        Assert.False(anim.DoingAttackAnimation);
    }
}
