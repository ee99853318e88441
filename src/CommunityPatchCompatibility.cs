/*
 * Looks up types and methods inside other BepInEx plugins by plugin id. It returns null whenever
 * the plugin, its instance, the type or a single matching method is missing, so callers can switch
 * their patches off rather than fail.
 */
using System.Linq;
using System.Reflection;
using BepInEx;

namespace DiskCardGame.Patches;

internal static class CommunityPatchCompatibility
{
    internal const string Guid = "community.inscryption.patch";
    internal const string ApiGuid = "cyantist.inscryption.api";

    internal static System.Type? FindPluginType(string guid, string fullTypeName)
    {
        BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var plugin);
        return plugin?.Instance == null ? null : plugin.Instance.GetType().Assembly.GetType(fullTypeName);
    }

    internal static System.Type? FindType(string type) => FindPluginType(Guid, "InscryptionCommunityPatch.Card." + type);

    internal static MethodInfo? FindMethod(string type, string method, params System.Type[] parameters) => FindDeclaredMethod(FindType(type), method, parameters);

    internal static MethodInfo? FindDeclaredMethod(System.Type? type, string method, params System.Type[] parameters)
    {
        // Only non-generic methods declared on the type itself, with exactly the given parameter
        // types, count; a null array accepts any signature. Taking two is enough to tell a unique
        // match from an ambiguous one, and an ambiguous match yields null.
        var candidates = type?.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(candidate => candidate.Name == method && !candidate.ContainsGenericParameters && (parameters == null || candidate.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameters)))
            .Take(2).ToArray();
        return candidates?.Length is 1 ? candidates[0] : null;
    }
}
