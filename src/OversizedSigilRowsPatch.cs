/*
 * Takes over the community AddExtraAbilityIcons setup and skips it in every act. FindLegacyLayouts
 * checks the IL of the community layout methods and their NewIconGroup template, and Prepare turns
 * the five layouts into delegates. ExtendGroups calls one layout per missing row, and
 * CommunityAbilityIconTemplatePatch makes each row a renamed clone of the one before it.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace DiskCardGame.Patches;

// Replaces the community extra-sigil setup, which appends four- to eight-icon
// containers. In Part 1 and Part 3 the missing rows are built from the rows
// already present instead.
[HarmonyPatch]
internal static class CommunityAbilityIconsPatch
{
    /// <summary>
    /// Ordered by icon count, four through eight, so the row with count icons uses index count - 4.
    /// </summary>
    private static readonly string[] legacyLayoutTemplateMethods =
    {
        "AddQuadrupleIconSlotToCard",
        "AddQuintupleIconSlotToCard",
        "AddSextupleIconSlotToCard",
        "AddSeptupleIconSlotToCard",
        "AddOctupleIconSlotToCard",
    };
    private static System.Action<CardAbilityIcons, Transform>[] layouts;

    private static bool Prepare()
    {
        var methods = FindLegacyLayouts();
        if (methods is null) return false;
        layouts = methods.Select(method =>
            (System.Action<CardAbilityIcons, Transform>)
            method.CreateDelegate(typeof(System.Action<CardAbilityIcons, Transform>)))
            .ToArray();
        return true;
    }

    private static MethodInfo TargetMethod() => CommunityPatchCompatibility.FindMethod(
        "RenderAdditionalSigils",
        "AddExtraAbilityIcons",
        new[] { typeof(CardAbilityIcons) });

    private static MethodInfo[] FindLegacyLayouts()
    {
        var owner = CommunityPatchCompatibility.FindType("RenderAdditionalSigils");
        var template = CommunityPatchCompatibility.FindDeclaredMethod(
            owner,
            "NewIconGroup",
            new[] { typeof(CardAbilityIcons), typeof(Transform), typeof(int) });
        var addExistingSlots = CommunityPatchCompatibility.FindDeclaredMethod(
            owner,
            "AddIconSlotsToCard",
            new[] { typeof(Transform) });
        var upstream = TargetMethod();
        if (template?.IsStatic != true ||
            template.ReturnType != typeof(GameObject) ||
            addExistingSlots?.IsStatic != true ||
            addExistingSlots.ReturnType != typeof(void) ||
            upstream?.IsStatic != true || upstream.ReturnType != typeof(void))
            return null;

        var findChild = AccessTools.DeclaredMethod(typeof(Transform), nameof(Transform.Find),
            new[] { typeof(string) });
        var getGameObject = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
        var groups = AccessTools.Field(typeof(CardAbilityIcons), nameof(CardAbilityIcons.defaultIconGroups));
        var templateCode = PatchProcessor.GetOriginalInstructions(template);
        var existingSlotsCode = PatchProcessor.GetOriginalInstructions(addExistingSlots);
        // Counts Find calls directly followed by a gameObject read; Max keeps the range
        // non-negative for an empty body, and stopping one short keeps i + 1 in range.
        var templateLookups = Enumerable.Range(0, Mathf.Max(0, templateCode.Count - 1)).Count(i =>
            templateCode[i].Calls(findChild) && templateCode[i + 1].Calls(getGameObject));
        var existingLookups = existingSlotsCode.Count(instruction => instruction.Calls(findChild));
        var writesDefaultGroups = existingSlotsCode.Any(instruction => instruction.LoadsField(groups));
        var upstreamAddsSlots = PatchProcessor.GetOriginalInstructions(upstream)
            .Any(instruction => instruction.Calls(addExistingSlots));
        // Expected shape: one child lookup in the template, one Find per layout in
        // AddIconSlotsToCard, no read of defaultIconGroups there, and a call to it from
        // AddExtraAbilityIcons.
        if (templateLookups != 1 || existingLookups != legacyLayoutTemplateMethods.Length ||
            writesDefaultGroups || !upstreamAddsSlots) return null;

        var result = legacyLayoutTemplateMethods
            .Select(name => CommunityPatchCompatibility.FindDeclaredMethod(
                owner,
                name,
                new[] { typeof(CardAbilityIcons), typeof(Transform) }))
            .ToArray();
        // Each layout must be static void, called once from AddIconSlotsToCard and call the
        // template once, so one layout call adds one row.
        return result.All(method => method?.IsStatic == true &&
            method.ReturnType == typeof(void) &&
            existingSlotsCode.Count(instruction => instruction.Calls(method)) == 1 &&
            PatchProcessor.GetOriginalInstructions(method)
                .Count(instruction => instruction.Calls(template)) == 1) ? result : null;
    }

    internal static MethodInfo FindLegacyTemplateMethod() => FindLegacyLayouts() != null
        ? CommunityPatchCompatibility.FindMethod("RenderAdditionalSigils", "NewIconGroup",
            new[] { typeof(CardAbilityIcons), typeof(Transform), typeof(int) })
        : null;

    private static bool Prefix(CardAbilityIcons __0)
    {
        var save = SaveManager.SaveFile;
        if (save != null && (save.IsPart1 || save.IsPart3) && __0 != null)
            ExtendGroups(__0, layouts);
        // Returning false skips AddExtraAbilityIcons everywhere; outside Part 1 and Part 3 no
        // extra rows are added.
        return false;
    }

    private static void ExtendGroups(CardAbilityIcons controller,
        System.Action<CardAbilityIcons, Transform>[] addSlots)
    {
        var groups = controller.defaultIconGroups;
        if (groups is null || groups.Count < 3) return;

        var parent = controller.transform;
        // groups[i] is read as the row for i + 1 icons; with rows for one to three icons, count
        // runs 4 to 8 and addSlots indices 0 to 4.
        for (int count = groups.Count + 1; count <= 8; count++)
        {
            var dormant = parent.Find($"DefaultIcons_{count}Abilities");
            if (dormant != null)
            {
                // An existing child row is adopted only if not yet listed and holding exactly
                // count interactables; otherwise the loop stops.
                if (groups.Contains(dormant.gameObject) ||
                    dormant.GetComponentsInChildren<AbilityIconInteractable>(true).Length != count) break;
                groups.Add(dormant.gameObject);
                continue;
            }

            var previous = groups[count - 2];
            // The row to clone must be a direct child of the controller with count - 1 slots, each
            // holding one interactable.
            if (previous == null || previous.transform.parent != parent ||
                previous.transform.childCount != count - 1) break;
            if (previous.transform.Cast<Transform>().Any(icon =>
                icon.GetComponentsInChildren<AbilityIconInteractable>(true).Length != 1)) break;
            // The layout's single template call appends one row, so groups.Count equals count
            // before the next pass.
            addSlots[count - 4](controller, parent);
        }
    }
}

[HarmonyPatch]
internal static class CommunityAbilityIconTemplatePatch
{
    private static bool Prepare() => TargetMethod() != null;

    private static MethodInfo TargetMethod() => CommunityAbilityIconsPatch.FindLegacyTemplateMethod();

    private static bool Prefix(CardAbilityIcons __0, Transform __1, int __2, ref GameObject __result)
    {
        // Clones the row with one icon fewer; for __2 = 5 that is defaultIconGroups[3], the
        // four-icon row.
        __result = Object.Instantiate(__0.defaultIconGroups[__2 - 2], __1);
        __result.name = $"DefaultIcons_{__2}Abilities";
        // Appending keeps the index rule ExtendGroups relies on; returning false skips the
        // community template.
        __0.defaultIconGroups.Add(__result);
        return false;
    }
}
