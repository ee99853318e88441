/*
 * Checks how card cost icons are built into sprites for each card temple when an outside plug-in
 * registers custom costs. Most tests load a board and place cards with chosen blood, bones,
 * energy, gem and custom costs. They then read the cost sprite back from the per-temple render
 * camera and sample its 64x28 cells for colours. The other tests drive the reflection binders that
 * read costs from the plug-in, the sprite builder itself, the sprite owner's destruction rule and
 * the emission-mask guard. The Game collection stops these tests from running in parallel with
 * others that share the one scene, because several of them swap patches or global state and
 * restore it in finally blocks.
 */
using System.Reflection;
using DiskCardGame;
using DiskCardGame.Patches;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.CardCosts;
using InscryptionCommunityPatch.Card;
using UnityEngine;
using Xunit;
using FullCardCost = InscryptionAPI.CardCosts.CardCostManager.FullCardCost;

namespace Renderer3D.Tests;

[Collection("Game")]
public class CostTests
{
    /// <summary>
    /// The only colour in Heat's texture, so a cell drawn from that texture alone samples as
    /// exactly the set {Green}.
    /// </summary>
    static readonly Color32 Green = new(0, 255, 0, 255);
    /// <summary>
    /// Registered once by the static initializer, so every test shares this cost name; the texture
    /// function ignores amount, info and card and returns a new solid texture on each call.
    /// </summary>
    static readonly FullCardCost Heat = CardCostManager.Register("CostTests.Heat", (amount, info, card) => Solid(Green));
    /// <summary>
    /// Returns no texture, which lets a test check that such a cost adds no row to the sprite.
    /// </summary>
    static readonly FullCardCost Void = CardCostManager.Register("CostTests.Void", (amount, info, card) => null);

    static Texture2D Solid(Color32 color)
    {
        var texture = new Texture2D(8, 8);
        // An 8x8 texture has 64 pixels, and SetPixels32 needs one entry per pixel, hence the 64
        // repeats.
        texture.SetPixels32(Enumerable.Repeat(color, 64).ToArray());
        // Apply uploads the new pixels; without it, the Blit in Cell would read the texture's old
        // contents.
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Sets all four base costs in one tuple assignment; the gems are spread into a new collection,
    /// so calling with no gems leaves no gem cost.
    /// </summary>
    static CardInfo Costs(string name, int blood, int bones, int energy, params GemType[] gems)
    {
        CardInfo info = GameContent.CardInfo(name);
        (info.cost, info.bonesCost, info.energyCost, info.gemsCost) = (blood, bones, energy, [.. gems]);
        return info;
    }

    static void Place(CardInfo info, int slot)
    {
        BoardManager board = BoardManager.Instance;
        // Assignment runs as a coroutine on the board, so it has not finished when this line
        // returns.
        board.StartCoroutine(board.AssignCardToSlot(CardSpawner.SpawnPlayableCard(info), board.playerSlots[slot]));
        // Thirty frames let the coroutine and the rendering it triggers complete before the caller
        // reads sprites.
        Frames.Run(30);
    }

    /// <summary>
    /// The temple's enum value indexes the camera array, so each temple reads its own camera's
    /// displayer.
    /// </summary>
    static Sprite CostSprite(CardTemple temple) => Plugin.CardRenderCameras[(int)temple].cardDisplayer.costRenderer.sprite;

    static HashSet<Color32> Set(params Color32[] colors) => [.. colors];

    /// <summary>The opaque colours drawn in one 64x28 cell, counted from the sprite's top-right.</summary>
    static HashSet<Color32> Cell(Sprite sprite, int column, int row)
    {
        int width = (int)sprite.rect.width, height = (int)sprite.rect.height;
        var target = new RenderTexture(width, height, 0);
        // Blit leaves target as the active render target, and ReadPixels copies from that active
        // target, so this order must be kept.
        Graphics.Blit(sprite.texture, target);
        var copy = new Texture2D(width, height);
        copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        Color32[] pixels = copy.GetPixels32();
        // Unity's pixel rows run bottom-up, so cells are counted from the top-right: in a 128x112
        // sprite, column 1, row 0 gives left = 128 - 128 = 0 and bottom = 112 - 28 = 84, which is
        // the top-left cell, x 0..63 and y 84..111.
        int left = width - 64 * (column + 1), bottom = height - 28 * (row + 1);
        // Only pixels with non-zero alpha are kept, and the set removes repeats, so a cell yields
        // its distinct opaque colours.
        return [.. from y in Enumerable.Range(bottom, 28) from x in Enumerable.Range(left, 64)
                   where pixels[y * width + x].a != 0 select pixels[y * width + x]];
    }

    [Fact]
    public void CardDisplaysDrawTheOutsidePluginsCosts()
    {
        Game.LoadBoard();
        // Gravestone and canvas cards get every kind of cost plus one Heat; the paper card below
        // gets only blood, bones and energy.
        Place(Costs(GameContent.UndeadCard, 2, 3, 4, GemType.Orange, GemType.Blue, GemType.Blue).SetCustomCost(Heat.CostName, 1), 0);
        Place(Costs(GameContent.WizardCard, 2, 3, 4, GemType.Orange, GemType.Blue, GemType.Blue).SetCustomCost(Heat.CostName, 1), 1);
        Place(Costs(GameContent.NatureCard, 2, 3, 4), 2);

        // Gravestone: the bones as text, the other four rows (gems, energy, blood, custom) as icons.
        var gravestone = (GravestoneCardDisplayer)Plugin.CardRenderCameras[(int)CardTemple.Undead].cardDisplayer;
        Assert.Equal(("3", "3"), (gravestone.costText.text, gravestone.costShadow.text));
        Sprite icons = gravestone.costText.transform.parent.Find("Cost Icons").GetComponent<SpriteRenderer>().sprite;
        // One column of four 28-pixel rows: 4 x 28 = 112.
        Assert.Equal(new Rect(0, 0, 64, 112), icons.rect);

        // Canvas: the composed sprite with bones (five rows, two columns), not the outside plug-in's own.
        Sprite canvas = CostSprite(CardTemple.Wizard);
        // The pivot is the centre of the top-right cell: 128 - 32 = 96 and 112 - 14 = 98.
        Assert.Equal((new Rect(0, 0, 128, 112), new Vector2(96, 98), 200f), (canvas.rect, canvas.pivot, canvas.pixelsPerUnit));
        Assert.Contains(new Color32(255, 128, 0, 255), Cell(canvas, 0, 0));
        // The top-left cell holds nothing but Heat's green, so the custom cost sits in the second
        // column's first row.
        Assert.Equal(Set(Green), Cell(canvas, 1, 0));

        // Paper outside Part 1: the outside plug-in's oversized decal (128 wide, a 28-pixel row a cost).
        Assert.Equal(new Rect(0, 0, 128, 84), CostSprite(CardTemple.Nature).rect);
    }

    [Fact]
    public void CanvasCostIsDrawnWhenTheOutsidePluginHasNoFinalCostSprite()
    {
        // The paper cost patch is applied again as if the outside plug-in had no FinalCostSprite.
        var harmony = new Harmony(Plugin.GUID);
        // A separate Harmony ID, so the finally block can remove just this prefix.
        var hide = new Harmony("CostTests.NoFinalCostSprite");
        MethodInfo display = AccessTools.Method(typeof(CardDisplayer), nameof(CardDisplayer.DisplayInfo));
        // Removes the plug-in's transpiler on DisplayInfo and applies the paper cost patch again,
        // so it repeats its method lookup under whatever prefix is active at that moment.
        void Repatch()
        {
            harmony.Unpatch(display, HarmonyPatchType.Transpiler, Plugin.GUID);
            harmony.CreateClassProcessor(typeof(CommunityPaperCostPatch)).Patch();
        }
        // With this prefix in place, the re-applied patch sees no FinalCostSprite.
        hide.Patch(AccessTools.Method(typeof(CommunityPatchCompatibility), nameof(CommunityPatchCompatibility.FindDeclaredMethod)),
            prefix: new HarmonyMethod(typeof(CostTests), nameof(HideFinalCostSprite)));
        try
        {
            Repatch();
            Game.LoadBoard();
            Place(Costs(GameContent.WizardCard, 2, 0, 0), 0);
            Place(Costs(GameContent.NatureCard, 2, 0, 0), 1);
            // The canvas gets the composed sprite; paper keeps the game's own cost drawing.
            Assert.Equal(new Rect(0, 0, 64, 28), CostSprite(CardTemple.Wizard).rect);
            // The paper display's sprite still uses a texture from the game's own costTextures
            // array.
            Assert.Same(Plugin.CardRenderCameras[(int)CardTemple.Nature].cardDisplayer.costTextures[1], CostSprite(CardTemple.Nature).texture);
        }
        finally
        {
            // The prefix is removed first, so the following Repatch finds FinalCostSprite again
            // and leaves later tests with the normal patch.
            hide.UnpatchAll(hide.Id);
            Repatch();
        }
    }

    /// <summary>Prefix on FindDeclaredMethod: FinalCostSprite is not found; other lookups run as usual.</summary>
    static bool HideFinalCostSprite(string method, ref MethodInfo __result)
    {
        // Set before the return value is decided: returning false skips the original, so the null
        // stays as the result; returning true runs the original, which overwrites it.
        __result = null;
        // For FinalCostSprite this returns false and the lookup yields null; any other name
        // returns true and runs normally.
        return method != nameof(CardCostRender.FinalCostSprite);
    }

    [Fact]
    public void BindRefusesMismatchedShapes()
    {
        var getTexture = typeof(CardCostRender).GetMethod(nameof(CardCostRender.GetTextureByName));
        var getCosts = typeof(CardCostRender).GetMethod(nameof(CardCostRender.GetDisplayCosts));
        // Bind gives a reader only when the cost method and the texture method both have the
        // expected shapes.
        Assert.NotNull(CommunityCostReader.Bind(getCosts, getTexture));

        // A missing cost method, a cost method of another shape, or a texture method of another
        // shape each make Bind return null instead of throwing.
        Assert.Null(CommunityCostReader.Bind(null, getTexture));
        Assert.Null(CommunityCostReader.Bind(typeof(CardExtensions).GetMethod(nameof(CardExtensions.GetCustomCosts)), getTexture));
        Assert.Null(CommunityCostReader.Bind(getCosts, typeof(CardCostRender).GetMethod(nameof(CardCostRender.FinalCostSprite))));
        Assert.Null(CommunityCostReader.Bind(getCosts, typeof(FullCardCost).GetMethod(nameof(FullCardCost.CostTexture))));
    }

    [Fact]
    public void BindLegacyReadsLiveCustomCostsAndRefusesMismatchedShapes()
    {
        Game.LoadBoard();
        var getTexture = typeof(CardCostRender).GetMethod(nameof(CardCostRender.GetTextureByName));
        // The three types must come in this order; the swapped orders below return null.
        var legacy = CommunityCostReader.BindLegacy(getTexture, typeof(CardExtensions), typeof(CardCostManager), typeof(CustomCardCost));
        // Heat's amount is 5, so the test can tell the amount apart from the blood and bones
        // values.
        PlayableCard card = CardSpawner.SpawnPlayableCard(Costs(GameContent.UndeadCard, 2, 3, 0, GemType.Blue).SetCustomCost(Heat.CostName, 5));

        var costs = legacy.Read(card.Info, card);
        Assert.Equal((2, 3), (costs.Blood, costs.Bones));
        Assert.Equal(new[] { GemType.Blue }, costs.Gems);
        // Each custom entry pairs the registered cost object with its amount, read from the card's
        // live custom costs.
        Assert.Equal(new (object, int)[] { (Heat, 5) }, costs.Custom);

        Assert.Null(CommunityCostReader.BindLegacy(getTexture, typeof(CardCostManager), typeof(CardExtensions), typeof(CustomCardCost)));
        Assert.Null(CommunityCostReader.BindLegacy(getTexture, typeof(CardExtensions), typeof(CardCostManager), typeof(FullCardCost)));
    }

    [Fact]
    public void CostSpriteStacksFourRowsAColumnCountsLargeCostsAndSkipsMissingTextures()
    {
        CommunityCostReader reader = CommunityCostReader.Current;
        // Two orange gems, three blue gems, blood 20, bones 3 and energy 4, chosen so that gems
        // and blood both exceed the limits for drawing icons one by one.
        CardInfo info = Costs(GameContent.NatureCard, 20, 3, 4, GemType.Orange, GemType.Orange, GemType.Blue, GemType.Blue, GemType.Blue);

        // Bones are not drawn in the sprite; their amount comes back through the out parameter for
        // the caller to show as text.
        Sprite sprite = CommunityCostSprite.Create(reader, info, null, true, out int bones);
        Assert.Equal((3, new Rect(0, 0, 128, 112)), (bones, sprite.rect));
        Color32 white = new(255, 255, 255, 255), digit2 = new(120, 100, 100, 255);
        // More than three gems: a counted row a colour (icon, x, count); blood above 13 counts too.
        Assert.Equal(Set(new(255, 128, 0, 255), white, digit2), Cell(sprite, 0, 0));
        // The three blue gems take the next row down in the same column, with another digit
        // colour.
        Assert.Equal(Set(new(0, 0, 255, 255), white, new(130, 100, 100, 255)), Cell(sprite, 0, 1));
        // Blood 20 is above 13, so it is counted too, drawn with the digit2 colour and one more
        // digit colour.
        Assert.Equal(Set(new(200, 0, 0, 255), white, digit2, new(100, 100, 100, 255)), Cell(sprite, 1, 0));
        Assert.Empty(Cell(sprite, 1, 1));

        // A custom cost without a texture adds no row; with nothing else to draw there is no sprite.
        CardInfo voidCost = Costs(GameContent.NatureCard, 1, 0, 0).SetCustomCost(Void.CostName, 2);
        // Blood 1 alone gives one 64x28 cell; the textureless Void cost adds nothing.
        Assert.Equal(new Rect(0, 0, 64, 28), CommunityCostSprite.Create(reader, voidCost, null, true, out _).rect);
        voidCost.cost = 0;
        // With blood at zero, Void's missing texture leaves nothing to draw, so Create returns
        // null.
        Assert.Null(CommunityCostSprite.Create(reader, voidCost, null, true, out _));
    }

    [Fact]
    public void CostSpriteOwnerDestroysOnlyAReplacedSprite()
    {
        Game.LoadBoard();
        var renderer = new GameObject("Cost").AddComponent<SpriteRenderer>();
        Sprite first = Sprite.Create(Solid(Green), new Rect(0, 0, 8, 8), Vector2.zero), second = Sprite.Create(Solid(Green), new Rect(0, 0, 8, 8), Vector2.zero);

        CostSpriteOwner.Assign(renderer, first);
        // Assigning the sprite the renderer already holds must not destroy it.
        CostSpriteOwner.Assign(renderer, first);
        // Unity's Destroy is deferred to the end of the frame, so a frame must run before the
        // checks.
        Frames.Run();
        Assert.True(first && first.texture);

        CostSpriteOwner.Assign(renderer, second);
        Frames.Run();
        // A destroyed Unity object converts to false, so this asserts that both the replaced
        // sprite and its texture are gone.
        Assert.False(first || first.texture);
        Assert.True(renderer.sprite == second && second.texture);

        UnityEngine.Object.Destroy(renderer.gameObject);
        Frames.Run();
        // Destroying the renderer's GameObject also destroys the sprite it held at that moment.
        Assert.False(second || second.texture);
    }

    [Fact]
    public void CostEmissionMaskRunsOnlyWithASaveAndBothRenderers()
    {
        Game.LoadBoard(GameContent.NatureBoard);
        SaveFile save = SaveManager.saveFile;
        // Components are built on an inactive object, so their Awake waits until SetActive(true);
        // by then costRenderer and emissivePortraitRenderer are already set, and the mask code
        // sees them.
        Transform Mask(bool glow)
        {
            var gameObject = new GameObject("Displayer");
            gameObject.SetActive(false);
            var displayer = gameObject.AddComponent<CardDisplayer3D>();
            displayer.costRenderer = new GameObject("Cost").AddComponent<SpriteRenderer>();
            displayer.emissivePortraitRenderer = glow ? new GameObject("Glow").AddComponent<SpriteRenderer>() : null;
            gameObject.SetActive(true);
            return displayer.costRenderer.transform.Find("CostEmissionMask");
        }
        // The outside plug-in's mask code would throw (logged by the engine) without a save or a renderer.
        var exceptions = new List<string>();
        // Collects only logged exceptions, because the engine logs an exception thrown inside
        // Awake instead of passing it to the test.
        Application.LogCallback log = (text, _, type) => { if (type == LogType.Exception) exceptions.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            // A mask is made only when a save exists and both renderers are set.
            Assert.NotNull(Mask(true));
            Assert.Null(Mask(false));
            SaveManager.saveFile = null;
            Assert.Null(Mask(true));
            Assert.Empty(exceptions);
        }
        finally
        {
            Application.logMessageReceived -= log;
            // Restores the save even if an assertion fails, because later tests read
            // SaveManager.saveFile.
            SaveManager.saveFile = save;
        }
    }
}
