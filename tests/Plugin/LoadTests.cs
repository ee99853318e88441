/*
 * Checks that the plug-in loaded through BepInEx's chainloader and that Harmony applied a patch
 * from every patch class except those named, or nested in a type named, "Community…". Also checks
 * the config file holds nine "Using" settings with paper dust off.
 */
using BepInEx.Bootstrap;
using DiskCardGame;
using HarmonyLib;
using Xunit;

namespace Renderer3D.Tests;

[Collection("Game")]
public class LoadTests(GameFixture fixture)
{
    [Fact]
    public void PluginLoadsAppliesEveryPatchClassAndReadsItsConfig()
    {
        Assert.NotNull(Chainloader.PluginInfos[Plugin.GUID].Instance);

        // Collects the declaring types of every prefix, postfix, transpiler and finalizer owned by
        // the plug-in's Harmony id.
        var patchClasses = Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.GUID)
            .Select(patch => patch.PatchMethod.DeclaringType)
            .ToHashSet();
        // Counts only types that carry HarmonyPatch themselves (inherit false) and leaves out
        // Plugin.
        var expected = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type != typeof(Plugin) && type.IsDefined(typeof(HarmonyPatch), false))
            .Where(type => !(type.DeclaringType ?? type).Name.StartsWith("Community"))
            .ToList();
        Assert.NotEmpty(expected);
        Assert.All(expected, type => Assert.Contains(type, patchClasses));
        Assert.DoesNotContain(patchClasses, type => (type.DeclaringType ?? type).Name.StartsWith("Community"));

        Assert.False(fixture.PaperDustAtLoad);
        string config = File.ReadAllText(GameFixture.ConfigPath);
        // Counts lines starting with "Using ".
        Assert.Equal(9, config.Split('\n').Count(line => line.StartsWith("Using ")));
        Assert.Contains("Using Paper Dust Particles = false", config);
    }
}
