// Stand-in for the outside plug-in: Part 3 stat icons and gem glow, and extra rows of sigil (ability) icons.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace InscryptionCommunityPatch.Card
{
    using DiskCardGame;
    using UnityEngine;
    using Card = DiskCardGame.Card;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Postfixes on Card.UpdateLiveRenderedCard, CardDisplayer3D.UpdateCardDisplayer and
    /// CardRenderCamera.UpdateCamera that bind or show the CardStatIcons found under the object,
    /// in Part 3 only (on the disk screen for the displayer), and a prefix on the disk stats
    /// layer's update that colours an opponent card's gems by what the opponent owns.
    /// </summary>
    public static class Part3StatIcons
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateLiveRenderedCard(ref Card __instance)
        {
            if (SaveManager.SaveFile == null || !SaveManager.SaveFile.IsPart3)
                return;
            CardStatIcons icons = __instance.gameObject.GetComponentInChildren<CardStatIcons>();
            if (icons != null)
                __instance.statIcons = icons;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCardDisplayer(ref CardDisplayer3D __instance)
        {
            if (!(__instance is DiskScreenCardDisplayer))
                return;
            CardStatIcons icons = __instance.gameObject.GetComponentInChildren<CardStatIcons>();
            if (icons != null)
                icons.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCamera(ref CardRenderCamera __instance)
        {
            if (!SaveManager.SaveFile.IsPart3)
                return;
            CardStatIcons icons = __instance.gameObject.GetComponentInChildren<CardStatIcons>();
            if (icons != null)
                icons.gameObject.SetActive(true);
        }

        /// <summary>
        /// A gem the opponent's side owns: one of its cards on the board has that gem's (or the
        /// triple) gem-giving ability, GainGemOrange/Green/Blue/Triple, read by name so that a
        /// game without those abilities gives the opponent no gems.
        /// </summary>
        public static bool OpponentHasGem(GemType gem)
        {
            BoardManager board = BoardManager.Instance;
            var sources = new[] { "GainGem" + gem, "GainGemTriple" }.Select(name => Enum.TryParse(name, out Ability ability) ? ability : Ability.None).Where(ability => ability != Ability.None).ToArray();
            return board != null && board.opponentSlots.Any(slot => slot != null && slot.Card != null && sources.Any(slot.Card.HasAbility));
        }

        /// <summary>
        /// Prefix on the disk stats layer's update: an opponent card's gem squares glow for the
        /// opponent's gems instead of the player's (the game's own code is skipped for it).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RenderOpposingGemification(DiskRenderStatsLayer __instance)
        {
            PlayableCard card = ((RenderStatsLayer)__instance).PlayableCard;
            if (card == null || !card.OpponentCard)
                return true;
            if (__instance.gemSquares[0].activeInHierarchy)
                for (int index = 0; index < __instance.gemRenderers.Count; index++)
                {
                    __instance.gemRenderers[index].GetPropertyBlock(__instance.gemsPropertyBlock);
                    __instance.gemsPropertyBlock.SetColor("_EmissionColor", OpponentHasGem((GemType)index) ? Color.white : Color.black);
                    __instance.gemRenderers[index].SetPropertyBlock(__instance.gemsPropertyBlock);
                }
            return false;
        }
    }

    /// <summary>
    /// Rows of four to eight ability icons for the card's CardAbilityIcons, named
    /// DefaultIcons_NAbilities: each Add…IconSlotToCard makes a row with NewIconGroup, then adds
    /// icon slots to it up to its count.
    /// </summary>
    public static class RenderAdditionalSigils
    {
        /// <summary>Prefix on CardAbilityIcons.UpdateAbilityIcons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddExtraAbilityIcons(CardAbilityIcons __instance)
        {
            if (__instance.defaultIconGroups.Count < 8)
                AddIconSlotsToCard(__instance.transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddIconSlotsToCard(Transform abilityIconParent)
        {
            CardAbilityIcons icons = abilityIconParent.GetComponent<CardAbilityIcons>();
            if (abilityIconParent.Find("DefaultIcons_4Abilities") == null)
                AddQuadrupleIconSlotToCard(icons, abilityIconParent);
            if (abilityIconParent.Find("DefaultIcons_5Abilities") == null)
                AddQuintupleIconSlotToCard(icons, abilityIconParent);
            if (abilityIconParent.Find("DefaultIcons_6Abilities") == null)
                AddSextupleIconSlotToCard(icons, abilityIconParent);
            if (abilityIconParent.Find("DefaultIcons_7Abilities") == null)
                AddSeptupleIconSlotToCard(icons, abilityIconParent);
            if (abilityIconParent.Find("DefaultIcons_8Abilities") == null)
                AddOctupleIconSlotToCard(icons, abilityIconParent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddQuadrupleIconSlotToCard(CardAbilityIcons icons, Transform abilityIconParent) => AddIconSlots(NewIconGroup(icons, abilityIconParent, 4), 4);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddQuintupleIconSlotToCard(CardAbilityIcons icons, Transform abilityIconParent) => AddIconSlots(NewIconGroup(icons, abilityIconParent, 5), 5);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddSextupleIconSlotToCard(CardAbilityIcons icons, Transform abilityIconParent) => AddIconSlots(NewIconGroup(icons, abilityIconParent, 6), 6);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddSeptupleIconSlotToCard(CardAbilityIcons icons, Transform abilityIconParent) => AddIconSlots(NewIconGroup(icons, abilityIconParent, 7), 7);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOctupleIconSlotToCard(CardAbilityIcons icons, Transform abilityIconParent) => AddIconSlots(NewIconGroup(icons, abilityIconParent, 8), 8);

        /// <summary>A new, hidden row cloned from the three-icon row, listed in the default groups.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject NewIconGroup(CardAbilityIcons icons, Transform abilityIconParent, int iconCount)
        {
            GameObject template = abilityIconParent.Find("DefaultIcons_3Abilities").gameObject;
            GameObject group = Object.Instantiate(template, abilityIconParent);
            group.name = "DefaultIcons_" + iconCount + "Abilities";
            group.SetActive(false);
            icons.defaultIconGroups.Add(group);
            return group;
        }

        /// <summary>Adds icon slots (clones of the row's last) up to iconCount and spreads them out.</summary>
        private static void AddIconSlots(GameObject group, int iconCount)
        {
            Transform row = group.transform;
            Vector3 scale = row.GetChild(0).localScale * (row.childCount / (float)iconCount);
            while (row.childCount < iconCount)
                Object.Instantiate(row.GetChild(row.childCount - 1).gameObject, row);
            for (int index = 0; index < iconCount; index++)
            {
                Transform icon = row.GetChild(index);
                icon.localPosition = new Vector3(0.3f * (index - (iconCount - 1) / 2f), icon.localPosition.y, icon.localPosition.z);
                icon.localScale = scale;
            }
        }
    }
}
