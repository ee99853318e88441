using BepInEx;
using BepInEx.Bootstrap;
using DiskCardGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renderer3D.Tests;

/// <summary>
/// Loads the plug-in once per test process through the stand-in chainloader, after writing one
/// setting false into its config file, and records the settings as Awake read them. The
/// community test project (COMMUNITY defined) loads the outside plug-in's stand-ins first.
/// </summary>
public sealed class GameFixture
{
    public const string ConfigPath = "BepInEx/config/" + Plugin.GUID + ".cfg";

    public GameFixture()
    {
        GameContent.Register();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Renderer]\n\nUsing Paper Dust Particles = false\n");
        Chainloader.LoadPlugins(PluginTypes);
        PaperDustAtLoad = Plugin.Config.UsingPaperDustParticles;
        Plugin.Config.UsingPaperDustParticles = true;
    }

    /// <summary>The plug-in types the chainloader loads in this test process.</summary>
    public static Type[] PluginTypes =>
#if COMMUNITY
        [.. System.Reflection.Assembly.Load("InscryptionAPI").GetTypes()
            .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract), typeof(Plugin)];
#else
        [typeof(Plugin)];
#endif

    public bool PaperDustAtLoad { get; }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>;

/// <summary>The game's own calls that the tests start jobs with.</summary>
public static class Game
{
    /// <summary>Loads a board scene in single mode (a fresh scene for each test) and runs a frame.</summary>
    public static void LoadBoard(string scene = GameContent.Part3Board)
    {
        SceneManager.LoadScene(scene, LoadSceneMode.Single);
        Frames.Run();
    }

    public static PlayableCard Spawn(string cardName) => CardSpawner.SpawnPlayableCard(GameContent.CardInfo(cardName));

    /// <summary>Spawns a card and lets the board assign it to a slot, running frames until it lands.</summary>
    public static PlayableCard Place(string cardName, int slot, bool player = true)
    {
        PlayableCard card = Spawn(cardName);
        BoardManager board = BoardManager.Instance;
        board.StartCoroutine(board.AssignCardToSlot(card, (player ? board.playerSlots : board.opponentSlots)[slot]));
        Frames.Run(30);
        return card;
    }
}
