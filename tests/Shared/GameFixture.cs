using BepInEx.Bootstrap;
using DiskCardGame;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renderer3D.Tests;

/// <summary>
/// Loads the plug-in once per test process through the stand-in chainloader, after writing one
/// setting false into its config file, and records the settings as Awake read them.
/// </summary>
public sealed class GameFixture
{
    public const string ConfigPath = "BepInEx/config/" + Plugin.GUID + ".cfg";

    public GameFixture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Renderer]\n\nUsing Paper Dust Particles = false\n");
        Chainloader.LoadPlugins(PluginTypes);
        PaperDustAtLoad = Plugin.Config.UsingPaperDustParticles;
        Plugin.Config.UsingPaperDustParticles = true;
    }

    /// <summary>The plug-in types the chainloader loads in this test process.</summary>
    public static Type[] PluginTypes => [typeof(Plugin)];

    public bool PaperDustAtLoad { get; }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>;
