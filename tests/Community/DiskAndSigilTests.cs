/*
 * Checks disk-card cost rendering, disk stat icons, gem glow and the extra ability-icon rows that
 * an outside plug-in's patches bring in. Most tests load a board, spawn or place cards and read
 * the resulting transforms, active flags and material property blocks. The shape-check test
 * instead edits the original IL of the plug-in's target methods. It then checks that each
 * transpiler returns the edited code unchanged and logs a warning, rather than patching code whose
 * form it does not recognise.
 */
using System.Reflection;
using System.Reflection.Emit;
using DiskCardGame;
using DiskCardGame.Patches;
using HarmonyLib;
using InscryptionCommunityPatch.Card;
using UnityEngine;
using Xunit;

namespace Renderer3D.Tests;

/// <summary>The outside plug-in's legacy disk costs (J15), stat icons, gem glow and extra sigil rows (J16).</summary>
[Collection("Game")]
public class DiskAndSigilTests
{
    private static Color Emission(Renderer renderer)
    {
        // Reads the renderer's own property block, so only colours set per renderer show up; a
        // colour that was never set reads as the default value.
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetColor("_EmissionColor");
    }

    /// <summary>
    /// Gives one emission colour per gem renderer, in gemRenderers order.
    /// </summary>
    private static Color[] Glow(Component card) => [.. card.GetComponentInChildren<DiskRenderStatsLayer>().gemRenderers.Select(Emission)];

    [Fact]
    public void DiskCardClonesGemCostsIntoTheUpperContainerAndLightsEnergyAlone()
    {
        Game.LoadBoard();
        CardInfo info = GameContent.CardInfo(GameContent.TechCard);
        // Four gems, with Blue given twice, to check ordering and repeats.
        info.gemsCost.AddRange([GemType.Green, GemType.Blue, GemType.Orange, GemType.Blue]);
        PlayableCard card = CardSpawner.SpawnPlayableCard(info);
        var layer = (DiskRenderStatsLayer)card.StatsLayer;
        Transform upper = layer.transform.Find("Top/Gems");

        // Blue, Blue, Orange, Green from x = -0.3 in steps of 0.2, each at its gem's height.
        Transform[] clones = [.. upper.GetComponentsInChildren<Transform>(true).Where(item => item.name.StartsWith("Gem_Cost_"))];
        // Clones are numbered from 1 in drawing order, one per gem cost.
        Assert.Equal(["Gem_Cost_1", "Gem_Cost_2", "Gem_Cost_3", "Gem_Cost_4"], clones.Select(clone => clone.name));
        // The x values step by 0.2 from -0.3 (-0.3, -0.1, 0.1, 0.3), while y takes the height of
        // each gem's own source object.
        Assert.Equal([(-0.3, 0.36), (-0.1, 0.36), (0.1, 0.41), (0.3, 0.39)],
            clones.Select(clone => (Math.Round(clone.localPosition.x, 2), Math.Round(clone.localPosition.y, 2))));
        // Energy cells stay hidden while any gem cost is drawn.
        Assert.False(layer.energyCells.gameObject.activeSelf);

        info.gemsCost.Clear();
        // Re-rendering with no gems must remove the earlier clones and bring the energy cells
        // back.
        card.RenderCard();
        Frames.Run();
        Assert.DoesNotContain(upper.GetComponentsInChildren<Transform>(true), item => item.name.StartsWith("Gem_Cost_"));
        Assert.True(layer.energyCells.gameObject.activeSelf);
    }

    [Fact]
    public void StatIconsStayBoundGemsGlowBySideAndSigilRowsAreBuilt()
    {
        Game.LoadBoard();
        // With its queue empty the camera update leaves the stat icons alone; the disk screen shows them.
        CardRenderCamera camera = Plugin.CardRenderCameras[(int)CardTemple.Tech];
        GameObject cameraIcons = camera.cardDisplayer.GetComponentInChildren<CardStatIcons>(true).gameObject;
        cameraIcons.SetActive(false);
        // With an empty queue, UpdateCamera must leave the deactivated icons as they are.
        camera.UpdateCamera();
        Assert.False(cameraIcons.activeSelf);
        ((CardDisplayer3D)camera.cardDisplayer).UpdateCardDisplayer();
        Assert.True(cameraIcons.activeSelf);

        // A paper card turned disk keeps its disk icons (the paper model's come first); a paper card gets none.
        PlayableCard paper = Game.Place(GameContent.NatureCard, 0);
        PlayableCard disk = Game.Place(GameContent.NatureCard, 1);
        // Placed as a paper card and then given a disk card's info, so this card holds both a
        // paper model and a disk model.
        disk.SetInfo(GameContent.CardInfo(GameContent.TechCard));
        paper.UpdateLiveRenderedCard();
        disk.UpdateLiveRenderedCard();
        Assert.Null(paper.statIcons);
        // The icons must come from the disk stats layer, not from the paper model, which comes
        // first in the hierarchy.
        Assert.Same(disk.StatsLayer.GetComponentInChildren<CardStatIcons>(true), disk.statIcons);

        // The player owns orange; the opponent's board gives it blue; nothing glows outside a battle.
        ResourcesManager.Instance.gems.Add(GemType.Orange);
        // Not a battle yet, so no gem may glow.
        GameFlowManager.Instance.CurrentGameState = GameState.Map;
        PlayableCard opponent = Game.Place(GameContent.TechCard, 0, player: false);
        opponent.OpponentCard = true;
        opponent.Info.abilities.Add(Ability.GainGemBlue);
        // A card object with no PlayableCard, to check that glow still works without one.
        GameObject cardless = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cards/SelectableCard_Part3"));
        Assert.All(Glow(opponent), color => Assert.Equal(default, color));
        GameFlowManager.Instance.CurrentGameState = GameState.CardBattle;
        Frames.Run();
        // Each side's gems light a different single renderer: the player's come from its own gems,
        // the opponent's from its board.
        Assert.Equal([Color.black, Color.white, Color.black], Glow(disk));
        Assert.Equal([Color.black, Color.white, Color.black], Glow(cardless.transform));
        Assert.Equal([Color.black, Color.black, Color.white], Glow(opponent));

        disk.AbilityIcons.UpdateAbilityIcons(disk.Info, null, disk);
        // Row n holds n icons, for n from 1 to 8.
        Assert.Equal(Enumerable.Range(1, 8), disk.AbilityIcons.defaultIconGroups.Select(group => group.GetComponentsInChildren<AbilityIconInteractable>(true).Length));
        Assert.Equal(Enumerable.Range(1, 8).Select(count => $"DefaultIcons_{count}Abilities"), disk.AbilityIcons.defaultIconGroups.Select(group => group.name));
    }

    [Theory]
    [InlineData("grimora", 3)]
    [InlineData("dormant row", 8)]
    [InlineData("dormant row miscounted", 3)]
    [InlineData("three-icon row moved", 3)]
    [InlineData("two rows listed", 2)]
    public void ExtendGroupsStopsAtARowItCannotBuildFrom(string change, int rows)
    {
        Game.LoadBoard();
        PlayableCard card = Game.Place(GameContent.TechCard, 0);
        CardAbilityIcons icons = card.AbilityIcons;
        List<GameObject> groups = icons.defaultIconGroups;
        // A copy of the three-icon row, renamed as the four-icon row.
        GameObject dormant = UnityEngine.Object.Instantiate(groups[2], icons.transform);
        dormant.name = "DefaultIcons_4Abilities";
        // Giving it a fourth icon makes its icon count match its name, so it can be used; the
        // miscounted case keeps three icons and must be rejected.
        if (change == "dormant row")
            UnityEngine.Object.Instantiate(dormant.transform.GetChild(0).gameObject, dormant.transform);
        // Every other case destroys the copy, so there is no dormant row to use.
        if (change is not ("dormant row" or "dormant row miscounted"))
            UnityEngine.Object.DestroyImmediate(dormant);
        if (change == "grimora")
            SaveManager.saveFile.act = SaveAct.Grimora;
        if (change == "three-icon row moved")
            groups[2].transform.SetParent(icons.transform.parent);
        if (change == "two rows listed")
            groups.RemoveAt(2);

        icons.UpdateAbilityIcons(card.Info, null, card);

        // The expected row count shows where building stopped: 3 when a row cannot be built from,
        // 2 when only two rows were listed, 8 when every row is built.
        Assert.Equal(rows, groups.Count);
        // With all eight rows, the matching dormant row is reused as the four-icon row instead of
        // a new one being built.
        if (rows == 8)
            Assert.Same(dormant, groups[3]);
    }

    [Fact]
    public void ShapeChecksLeaveAChangedShapeUnpatched()
    {
        var warnings = new List<string>();
        // Captures every log message, since the warnings are logged and not thrown.
        Application.LogCallback log = (text, _, type) => warnings.Add(text);
        Application.logMessageReceived += log;
        try
        {
            MethodInfo display = AccessTools.Method(typeof(Part3CardCostRender), nameof(Part3CardCostRender.DisplayAlternateCostSingle));
            MethodInfo live = AccessTools.Method(typeof(Part3StatIcons), nameof(Part3StatIcons.UpdateLiveRenderedCard));
            // Three gem lookups instead of four; the "Energy" entry built elsewhere; the guard one instruction longer.
            AssertUnchanged(typeof(CommunityDiskCostPatch), display, code => code[code.FindIndex(item => item.operand is MethodInfo { Name: "First" })] = new CodeInstruction(OpCodes.Nop));
            AssertUnchanged(typeof(CommunityDiskCostPatch), display, code => code.Find(item => Equals(item.operand, "Energy")).operand = "Power");
            AssertUnchanged(typeof(CommunityStatIconPatch), live, code => code.Insert(0, new CodeInstruction(OpCodes.Nop)));
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
        // Two warnings come from the two disk-cost changes and one from the stat-icon change.
        Assert.Equal(2, warnings.Count(text => text == "3DRenderer: unrecognized Community Patch Disk cost renderer."));
        Assert.Single(warnings, "3DRenderer: could not locate the Community Patch stat icon lookup.");
    }

    /// <summary>
    /// Runs a patch's transpiler on altered original IL and asserts that the code comes back
    /// unchanged.
    /// </summary>
    private static void AssertUnchanged(Type patch, MethodInfo original, Action<List<CodeInstruction>> change)
    {
        List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(original);
        change(code);
        // The opcode and operand pairs are copied before the transpiler runs, so a change made to
        // the same instruction objects would still show up as a difference.
        var shape = code.Select(item => (item.opcode, item.operand)).ToList();
        MethodInfo transpiler = AccessTools.Method(patch, "Transpiler");
        // A third parameter, when the transpiler declares one, is passed as null.
        object[] arguments = transpiler.GetParameters().Length == 3 ? [code, original, null] : [code, original];
        var result = (IEnumerable<CodeInstruction>)transpiler.Invoke(null, arguments);
        Assert.Equal(shape, result.Select(item => (item.opcode, item.operand)));
    }
}
