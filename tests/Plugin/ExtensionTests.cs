/*
 * Checks that calls the game makes on one card model's controller reach the matching helper
 * controller that a card of another model holds through its CardAnimationControllerManager. The
 * calls covered are a disk's weapon and aim, a paper card's blood particles, a giant's renderer
 * height and glitching, and a card with no manager must take the same calls without a logged
 * exception. Most tests load a board, place cards, drive game components directly, then read the
 * helper fetched through the manager's GetAnim. One test feeds hand-built IL to the extension
 * transpiler through reflection. The last two check gravestone rotation, fish-hook turns and
 * choice heights per save act, putting the save's act back afterwards.
 */
using System.Reflection;
using System.Reflection.Emit;
using DiskCardGame;
using DiskCardGame.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Renderer3D.Tests;

/// <summary>J9 (model-agnostic calls from game code) and J12 (gravestone cards on other boards).</summary>
[Collection("Game")]
public class ExtensionTests
{
    /// <summary>
    /// Fetches the per-model helper of type T through the card's manager, so it relies on the card
    /// having a CardAnimationControllerManager. The helper need not be the card's enabled
    /// controller.
    /// </summary>
    static T Helper<T>(PlayableCard card) where T : CardAnimationController3D =>
        card.GetComponent<CardAnimationControllerManager>().GetAnim<T>();

    [Fact]
    public void GameCallsMeantForAnotherModelReachTheCardsHelperOfThatModel()
    {
        Game.LoadBoard();
        PlayableCard grave = Game.Place(GameContent.UndeadCard, 0);
        PlayableCard nature = Game.Place(GameContent.NatureCard, 1);
        PlayableCard tech = Game.Place(GameContent.TechCard, 2);

        // The gravestone card's enabled model is not the disk, so an active weapon parent on its
        // disk helper shows that Sentry's call was forwarded there.
        grave.gameObject.AddComponent<Sentry>();
        Assert.True(Helper<DiskCardAnimationController>(grave).weaponParent.gameObject.activeSelf);
        // The assertion runs right after StartCoroutine, so the aim target must be set before the
        // coroutine's first yield.
        grave.StartCoroutine(grave.GetComponent<Sentry>().FireAtOpposingSlot(nature));
        Assert.Equal(nature.transform.position, Helper<DiskCardAnimationController>(grave).weaponAimTarget);

        Latch latch = nature.gameObject.AddComponent<Latch>();
        // The latch target is chosen during the coroutine's synchronous part. The nature card's
        // disk helper must then aim at that slot's position.
        nature.StartCoroutine(latch.OnPreDeathAnimation(false));
        Assert.Same(grave.Slot, latch.latchTarget);
        Assert.Equal(grave.Slot.transform.position, Helper<DiskCardAnimationController>(nature).weaponAimTarget);

        // Selecting a disk card in the hand must start the blood-cost particles on its paper
        // helper.
        UnityEngine.Object.FindObjectOfType<PlayerHand>().OnCardSelected(tech);
        Assert.True(Helper<PaperCardAnimationController>(tech).bloodCostParticles.isPlaying);

        // A card without a manager: the calls do nothing instead of throwing (the engine logs
        // what Awake or a coroutine throws).
        var thrown = new List<string>();
        // Only Exception-type messages are collected, because Unity logs what Awake or a coroutine
        // throws instead of passing it to the test.
        Application.LogCallback log = (text, _, type) => { if (type == LogType.Exception) thrown.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            PlayableCard bare = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/PlayableCard_Grimora")).GetComponent<PlayableCard>();
            bare.gameObject.AddComponent<Sentry>();
            bare.StartCoroutine(bare.gameObject.AddComponent<Latch>().OnPreDeathAnimation(false));
            // Thirty frames let the Latch coroutine run past its first yield, so a later throw
            // would also be logged.
            Frames.Run(30);
            // Exactly one controller remains, so the forwarded calls did not add a helper to a
            // card without a manager.
            Assert.Single(bare.GetComponents<CardAnimationController>());
        }
        finally
        {
            // Unsubscribing in finally keeps later tests from writing into this list even when an
            // assertion above fails.
            Application.logMessageReceived -= log;
        }
        Assert.Empty(thrown);
    }

    [Fact]
    public void RendererHeightIsStoredWithoutTheGiantOffsetAndOnlyByTheEnabledModel()
    {
        Game.LoadBoard();
        PlayableCard giant = Game.Spawn(GameContent.GiantCard);
        giant.gameObject.AddComponent<Sentry>();
        // The cast assumes the giant's enabled controller derives from CardAnimationController3D.
        var active = (CardAnimationController3D)giant.Anim;
        DiskCardAnimationController disk = Helper<DiskCardAnimationController>(giant);

        // Setting 1 on the enabled giant controller must record 1.52 on the disk helper.
        active.SetRendererYPos(1f);
        Assert.Equal(1.52f, disk.intendedRendererYPos, 3);
        // A call on the disk helper, which is not the enabled model, must leave the giant's stored
        // value at 1.
        disk.SetRendererYPos(5f);
        Assert.Equal(1f, active.intendedRendererYPos, 3);
    }

    [Fact]
    public void GlitchOutInPlayIsTheGamesOwnAndOutOfPlayGlitchesOnlyTheModel()
    {
        Game.LoadBoard();
        // glitchedModels is static and would otherwise keep entries from earlier tests.
        GlitchOutAssetEffect.glitchedModels.Clear();
        var sequencer = new GameObject("Chessboard").AddComponent<ChessboardEnemyBattleSequencer>();
        PlayableCard paper = Game.Place(GameContent.NatureCard, 0);
        // The in-play paper glitch takes the game's own path, which plays "card_glitch".
        sequencer.GlitchOutCard(paper);
        Assert.Contains(AudioController.Instance.played, p => p.Sound == "card_glitch");
        PlayableCard tech = Game.Place(GameContent.TechCard, 1);
        sequencer.GlitchOutCard(tech);

        SelectableCard offBoard = UnityEngine.Object.FindObjectOfType<SelectableCardArray>()
            .CreateAndPlaceCard(GameContent.CardInfo(GameContent.NatureCard), Vector3.zero);
        ((PaperCardAnimationController)offBoard.Anim).PlayGlitchOutAnimation();

        // Entries follow call order. The tech card records its stats layer's renderer, the paper
        // cards their card renderer.
        Assert.Equal([paper.Anim.cardRenderer.transform, tech.StatsLayer.Renderer.transform, offBoard.Anim.cardRenderer.transform],
            GlitchOutAssetEffect.glitchedModels);
        // Only the first glitch played the sound, so neither the tech card nor the off-board card
        // did.
        Assert.Single(AudioController.Instance.played, p => p.Sound == "card_glitch");
    }

    // The extension transpiler over hand-made call sites: game code has no constrained or
    // labelled call on a model controller, so these shapes are built here.
    [Fact]
    public void StackWalkWidensTheInstanceCastButLeavesConstrainedAndLabelledCallsAlone()
    {
        // Transpiler is non-public and static, so it is fetched and invoked by reflection.
        MethodInfo transpiler = typeof(CardAnimationControllerExtensionPatches).GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static);
        MethodInfo show = AccessTools.Method(typeof(DiskCardAnimationController), nameof(DiskCardAnimationController.ShowWeaponAnim));
        MethodInfo aim = AccessTools.Method(typeof(DiskCardAnimationController), nameof(DiskCardAnimationController.AimWeaponAnim));
        // Passes Sentry.Awake as the original method and copies the result into a list so
        // instructions can be checked by index.
        List<CodeInstruction> Run(params CodeInstruction[] code) =>
            ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, [code, AccessTools.Method(typeof(Sentry), "Awake")])).ToList();
        // The instance cast a call site uses before calling a disk-controller method.
        static CodeInstruction Cast() => new(OpCodes.Isinst, typeof(DiskCardAnimationController));

        // The walk passes the argument's producers (calls included) to reach the instance's cast.
        var plain = Run(new(OpCodes.Ldarg_1), Cast(), new(OpCodes.Ldarg_2),
            new(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Component), "transform")),
            new(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Transform), "position")), new(OpCodes.Callvirt, aim));
        // Sequence: 0 ldarg.1, 1 isinst, 2 ldarg.2, 3 transform, 4 position, 5 aim. The cast at
        // index 1 must widen to CardAnimationController, and the aim call at 5 must become a
        // static call on CardAnimationControllerExtension.
        Assert.Equal(typeof(CardAnimationController), plain[1].operand);
        Assert.Equal(OpCodes.Call, plain[5].opcode);
        Assert.Equal(typeof(CardAnimationControllerExtension), ((MethodInfo)plain[5].operand).DeclaringType);

        // A constrained call on a local's address has no cast to widen, so the callvirt at index 2
        // must stay as given.
        var constrained = Run(new(OpCodes.Ldloca_S, (byte)0), new(OpCodes.Constrained, typeof(DiskCardAnimationController)), new(OpCodes.Callvirt, show));
        Assert.True(constrained[2].opcode == OpCodes.Callvirt && constrained[2].operand == show);

        var call = new CodeInstruction(OpCodes.Callvirt, show);
        // Adding a label makes the call a branch target.
        call.labels.Add(default);
        var labelled = Run(new(OpCodes.Ldarg_1), Cast(), call);
        // With the label, the cast keeps its disk type while the call itself is still sent to the
        // extension.
        Assert.Equal(typeof(DiskCardAnimationController), labelled[1].operand);
        Assert.Equal(typeof(CardAnimationControllerExtension), ((MethodInfo)labelled[2].operand).DeclaringType);
    }

    [Fact]
    public void GravestonesFaceTheirOpposingSlotKeepTheirTurnOnTheHookAndRiseAsGrimoraChoices()
    {
        Game.LoadBoard();
        PlayableCard grave = Game.Place(GameContent.UndeadCard, 0, player: false);
        // An opponent gravestone must face its slot turned 180 degrees about Z, within 0.1 degree.
        Quaternion expected = grave.Slot.transform.rotation * Quaternion.Euler(0f, 0f, 180f);
        Assert.True(Quaternion.Angle(expected, grave.transform.rotation) < 0.1f);

        var hook = new GameObject("Hook").AddComponent<FishHookGrab>();
        hook.SetHookTargetSlot(grave.Slot);
        // After the synchronous part of PullHook the gravestone must still hold that turn.
        hook.StartCoroutine(hook.PullHook());
        Assert.True(Quaternion.Angle(expected, grave.transform.rotation) < 0.1f);

        // In a Grimora save a gravestone choice is laid out 0.5 below its parent.
        Assert.Equal(-0.5f, ChoiceHeight(SaveAct.Grimora), 3);
    }

    [Fact]
    public void OnlyOpponentGravestonesTurnPaperTurnsOnTheHookAndChoicesRiseOnlyInAGrimoraSave()
    {
        Game.LoadBoard();
        PlayableCard ownGrave = Game.Place(GameContent.UndeadCard, 0);
        PlayableCard paper = Game.Place(GameContent.NatureCard, 1, player: false);
        // The player's own gravestone and an opponent paper card keep their slot's rotation.
        Assert.True(Quaternion.Angle(ownGrave.Slot.transform.rotation, ownGrave.transform.rotation) < 0.1f);
        Assert.True(Quaternion.Angle(paper.Slot.transform.rotation, paper.transform.rotation) < 0.1f);

        var hook = new GameObject("Hook").AddComponent<FishHookGrab>();
        hook.SetHookTargetSlot(paper.Slot);
        Quaternion before = paper.transform.rotation;
        hook.StartCoroutine(hook.PullHook());
        // The hook turns the paper card a full 180 degrees from where it stood.
        Assert.Equal(180f, Quaternion.Angle(before, paper.transform.rotation), 1);

        // In a Part3 save the same choice stays at height 0.
        Assert.Equal(0f, ChoiceHeight(SaveAct.Part3), 3);
    }

    // Lays out one gravestone choice in a save of the given act; a counted gravestone starts below.
    static float ChoiceHeight(SaveAct act)
    {
        // The act lives on the shared save file, so it is saved here and put back in finally, even
        // when an assertion throws.
        SaveAct saved = SaveManager.saveFile.act;
        try
        {
            SaveManager.saveFile.act = act;
            var sequencer = new GameObject("Choices").AddComponent<CardSingleChoicesSequencer>();
            // A freshly added sequencer has no card prefab, so the game's selectable prefab is
            // assigned.
            sequencer.selectableCardPrefab = Resources.Load<GameObject>("Prefabs/Cards/SelectableCard");
            // The choice is placed before the coroutine's first yield, so choiceCards can be read
            // at once.
            sequencer.StartCoroutine(sequencer.CardSelectionSequence([GameContent.CardInfo(GameContent.UndeadCard)]));
            Assert.IsType<GravestoneCardAnimationController>(sequencer.choiceCards[0].Anim);
            return sequencer.choiceCards[0].transform.localPosition.y;
        }
        finally
        {
            SaveManager.saveFile.act = saved;
        }
    }
}
