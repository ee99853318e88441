/*
 * Checks conduit and totem behaviour that crosses card models and acts. A paper card given a
 * conduit ability shows the disk conduit icon through a hidden disk helper. The setup phase adds a
 * single circuit manager, whose circuits give attack buffs to cards between conduits outside the
 * later acts. Totem choices keep an unregistered ability and filter out some registered ones.
 */
using DiskCardGame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Renderer3D.Tests;

[Collection("Game")]
public class ConduitTotemTests
{
    [Fact]
    public void APaperConduitCardShowsItsConduitThroughADiskHelper()
    {
        Game.LoadBoard(GameContent.NatureBoard);
        PlayableCard plain = Game.Place(GameContent.NatureCard, 1);
        PlayableCard conduit = Game.Place(GameContent.NatureCard, 0);
        // The ability is added after placing, and RenderCard then carries it into the render.
        conduit.temporaryMods.Add(new CardModificationInfo(Ability.ConduitNull));
        conduit.RenderCard();
        plain.RenderCard();

        Assert.IsType<PaperCardAnimationController>(conduit.Anim);
        DiskRenderStatsLayer stats = conduit.GetComponentInChildren<DiskCardAnimationController>(true).GetComponentInChildren<DiskRenderStatsLayer>(true);
        Assert.True(stats.conduitParent.activeSelf);
        Assert.Same(conduit, stats.conduitParent.GetComponent<DiskCardConduitIcon>().card);
        // Only a card with a conduit ability gets the disk helper.
        Assert.Null(plain.GetComponentInChildren<DiskCardAnimationController>(true));
    }

    [Fact]
    public void SetupPhaseAddsOneCircuitManagerAndACardInACircuitGainsAttackOutsidePart2And3()
    {
        Game.LoadBoard(GameContent.NatureBoard);
        TurnManager.Instance.SetupPhase();
        // Called twice on purpose: the second call must not add a second manager.
        TurnManager.Instance.SetupPhase();
        Assert.Single(Object.FindObjectsOfType<ConduitCircuitManager>());
        Game.Place(GameContent.NatureCard, 0).temporaryMods.Add(new CardModificationInfo(Ability.ConduitNull));
        Game.Place(GameContent.NatureCard, 2).temporaryMods.Add(new CardModificationInfo(Ability.ConduitBuffAttack));
        PlayableCard card = Game.Place(GameContent.NatureCard, 1);
        // Slot 1 lies between conduits in slots 0 and 2, and the attack-buff conduit gives +1.
        Assert.Equal(1, card.GetPassiveAttackBuffs());
        card.temporaryMods.Add(new CardModificationInfo(Ability.CellBuffSelf));
        // The self cell buff adds 2 more in a circuit: 1 + 2 = 3.
        Assert.Equal(3, card.GetPassiveAttackBuffs());

        SaveManager.saveFile.act = SaveAct.Part3;
        // In the Part 3 act the same card gets no passive buff.
        Assert.Equal(0, card.GetPassiveAttackBuffs());
    }

    [Fact]
    public void TotemChoicesLetAnUnregisteredAbilityThroughAndFilterRegisteredOnes()
    {
        Game.LoadBoard();
        BuildTotemSequencer sequencer = new GameObject("Totem").AddComponent<BuildTotemSequencer>();
        sequencer.choiceCount = 5;
        // 999 is not a registered ability.
        Ability unregistered = (Ability)999;
        List<Ability> choices = sequencer.GenerateTotemChoices([Ability.Flying, unregistered, Ability.CellBuffSelf]);
        // The self cell buff is filtered out; Order makes the comparison independent of the order
        // of the choices.
        Assert.Equal([Ability.Flying, unregistered], choices.Order());
    }
}
