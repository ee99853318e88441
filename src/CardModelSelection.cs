/*
 * Chooses which card prefab and animation controller a card gets from its temple, and rewrites
 * prefab instantiation so that choice is made at spawn time. A table maps each temple to a normal
 * and a giant controller type plus playable and selectable prefab names, and TryResolve reads it.
 * SelectPrefab swaps an about-to-be-instantiated prefab for the resolved one, but only when the
 * original is a stock prefab carrying a known controller. SelectAtInstantiation is the transpiler
 * helper that inserts the SelectPrefab call in front of each matching Instantiate.
 */
using System.Reflection.Emit;

namespace DiskCardGame.Patches;

internal static class CardModelSelection
{
    private const string CardsPath = "Prefabs/Cards/";
    private const string GiantPrefab = "PlayableCard_Giant";

    /// <summary>
    /// Nature and Wizard share the selectable prefab name, so selectable cards of both temples load
    /// the same prefab.
    /// </summary>
    private static readonly Dictionary<CardTemple, (Type normal, Type giant, string playable, string selectable)> models =
        new()
        {
            [CardTemple.Nature] = (typeof(PaperCardAnimationController), typeof(GiantCardAnimationController),
                "PlayableCard",
                "SelectableCard"),
            [CardTemple.Undead] = (typeof(GravestoneCardAnimationController), typeof(GiantGravestoneCardAnimationController),
                "PlayableCard_Grimora",
                "SelectableCard_Grimora"),
            [CardTemple.Tech] = (typeof(DiskCardAnimationController), typeof(GiantDiskCardAnimationController),
                "PlayableCard_Part3",
                "SelectableCard_Part3"),
            [CardTemple.Wizard] = (typeof(WizardCardAnimationController), typeof(GiantWizardCardAnimationController),
                "PlayableCard_Magnificus",
                "SelectableCard")
        };

    internal static bool TryResolve(CardInfo info, bool playable, out Type animType, out string prefabPath)
    {
        animType = null;
        prefabPath = null;
        if (info == null || !models.TryGetValue(info.temple, out var model))
            return false;

        // Giant applies only to playable cards. A playable Giant Tech card resolves to
        // GiantDiskCardAnimationController and Prefabs/Cards/PlayableCard_Part3; only Nature
        // giants use the separate PlayableCard_Giant prefab.
        bool giant = playable && info.HasTrait(Trait.Giant);
        animType = giant ? model.giant : model.normal;
        string prefabName = playable ? model.playable : model.selectable;
        prefabPath = CardsPath + (giant && info.temple == CardTemple.Nature ? GiantPrefab : prefabName);
        return true;
    }

    internal static bool IsKnownController(Type type)
    {
        // This is an exact type match, so subclasses of these controllers do not count as known.
        return models.Values.Any(model => model.normal == type || model.giant == type);
    }

    internal static GameObject GetBranchPrefab(Type animType, bool playable)
    {
        // When nothing matches, FirstOrDefault returns the all-null default tuple, which the null
        // check detects. Only normal controllers match, never giant ones.
        var model = models.Values.FirstOrDefault(candidate => candidate.normal == animType);
        return model.normal is not null
            ? Resources.Load<GameObject>(CardsPath + (playable ? model.playable : model.selectable))
            : null;
    }

    private static GameObject SelectPrefab(GameObject original, CardInfo info, bool playable)
    {
        if (!TryResolve(info, playable, out _, out string path))
            return original;

        var source = original;
        // For giants, a null original is checked through the spawner's playable prefab instead. If
        // that check passes, a null original can come back replaced.
        if (source == null && playable && info.HasTrait(Trait.Giant))
            source = CardSpawner.Instance.PlayableCardPrefab;

        // Preserve any replacement controller that is not one of the known models.
        if (source == null || !source.TryGetComponent<CardAnimationController3D>(out var controller)
            || !IsKnownController(controller.GetType()))
            return original;

        // The source must be one of the stock prefabs of this kind (playable or selectable), or,
        // for playable cards, the Nature giant prefab. Anything else is returned untouched.
        bool knownModel = models.Values.Any(model => source == Resources.Load<GameObject>(CardsPath +
            (playable ? model.playable : model.selectable)));
        if (!knownModel && (!playable || source != Resources.Load<GameObject>(CardsPath + GiantPrefab)))
            return original;

        var replacement = Resources.Load<GameObject>(path);
        // If the resolved prefab fails to load, the original is kept.
        return replacement != null ? replacement : original;
    }

    internal static IEnumerable<CodeInstruction> SelectAtInstantiation(IEnumerable<CodeInstruction> instructions,
        Func<CodeInstruction, bool> loadsPrefab, bool playable, int expected, MethodBase originalMethod)
    {
        var code = instructions.ToList();
        var instantiate = AccessTools.GetDeclaredMethods(typeof(UnityEngine.Object))
            .Single(method => method.Name == nameof(UnityEngine.Object.Instantiate)
                && method.IsGenericMethodDefinition && method.GetParameters().Length == 1)
            .MakeGenericMethod(typeof(GameObject));
        // The range starts at 1 so the preceding instruction can be read. An Instantiate counts
        // only when it directly follows an instruction the caller's predicate accepts.
        int[] instantiationIndices = Enumerable.Range(1, Math.Max(0, code.Count - 1))
            .Where(index => loadsPrefab(code[index - 1]) && code[index].Calls(instantiate)).ToArray();
        // A count mismatch leaves the method unpatched rather than patching only some sites.
        if (instantiationIndices.Length != expected)
        {
            Debug.LogWarning($"3DRenderer: expected {expected} prefab loads in {originalMethod.Name}, found {instantiationIndices.Length}.");
            return code;
        }

        // Inserting from the last site backwards keeps the earlier indices valid.
        foreach (int index in instantiationIndices.Reverse())
        {
            // The prefab is already on the stack. These instructions push argument 0 (playable) or
            // argument 1 as SelectPrefab's CardInfo, then the bool, and SelectPrefab's result
            // becomes Instantiate's argument. Labels move to the first new instruction, so jumps
            // to the call also run the selection.
            code.InsertRange(index,
            [
                new CodeInstruction(playable ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1).MoveLabelsFrom(code[index]),
                new CodeInstruction(playable ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0),
                CodeInstruction.Call(typeof(CardModelSelection), nameof(SelectPrefab))
            ]);
        }

        return code;
    }
}
