// Stand-in for the game (Assembly-CSharp): a card's ability and stat icons, with plain behaviour
// for the plug-in's patches.
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    public class CardAbilityIcons : MonoBehaviour
    {
        public List<GameObject> defaultIconGroups = new List<GameObject>();
        public List<AbilityIconInteractable> mergeIcons = new List<AbilityIconInteractable>();
        public List<AbilityIconInteractable> totemIcons = new List<AbilityIconInteractable>();
        public List<AbilityIconInteractable> emissiveTotemIcons = new List<AbilityIconInteractable>();
        public GameObject boonIcon;
        public AbilityIconInteractable latchIcon;
        public Material emissiveIconMat;
        public Material totemIconMat;
        private readonly Dictionary<GameObject, Vector3> groupPositions = new Dictionary<GameObject, Vector3>();

        // The info's own abilities go on the default group with that many icons; abilities a mod
        // brings from a card merge, a totem or a latch go on their own icons. The mod flags are
        // read here, in this method's body (the plug-in filters each read).
        public void UpdateAbilityIcons(CardInfo info, List<CardModificationInfo> mods, PlayableCard playableCard)
        {
            List<Ability> defaultAbilities = new List<Ability>(info.abilities);
            List<Ability> mergeAbilities = new List<Ability>();
            List<Ability> totemAbilities = new List<Ability>();
            Ability latchAbility = Ability.None;
            List<CardModificationInfo> allMods = new List<CardModificationInfo>(info.Mods);
            if (mods != null)
            {
                allMods.AddRange(mods);
            }
            for (int i = 0; i < allMods.Count; i++)
            {
                CardModificationInfo mod = allMods[i];
                if (mod.fromCardMerge)
                {
                    mergeAbilities.AddRange(mod.abilities);
                }
                else if (mod.fromTotem)
                {
                    totemAbilities.AddRange(mod.abilities);
                }
                else if (mod.fromLatch)
                {
                    if (mod.abilities.Count > 0)
                    {
                        latchAbility = mod.abilities[0];
                    }
                }
                else
                {
                    defaultAbilities.AddRange(mod.abilities);
                }
            }

            for (int i = 0; i < defaultIconGroups.Count; i++)
            {
                bool shown = i == defaultAbilities.Count - 1;
                defaultIconGroups[i].SetActive(shown);
                if (shown)
                {
                    ShowIcons(new List<AbilityIconInteractable>(defaultIconGroups[i].GetComponentsInChildren<AbilityIconInteractable>(true)),
                        defaultAbilities, null, info, playableCard);
                }
            }
            ShowIcons(mergeIcons, mergeAbilities, null, info, playableCard);
            ShowIcons(totemIcons, totemAbilities, totemIconMat, info, playableCard);
            ShowIcons(emissiveTotemIcons, totemAbilities, emissiveIconMat, info, playableCard);
            if (latchIcon != null)
            {
                ShowIcons(new List<AbilityIconInteractable> { latchIcon },
                    latchAbility == Ability.None ? new List<Ability>() : new List<Ability> { latchAbility }, null, info, playableCard);
            }
        }

        private static void ShowIcons(List<AbilityIconInteractable> icons, List<Ability> abilities, Material material,
            CardInfo info, PlayableCard playableCard)
        {
            if (icons == null)
            {
                return;
            }
            for (int i = 0; i < icons.Count; i++)
            {
                AbilityIconInteractable icon = icons[i];
                if (icon == null)
                {
                    continue;
                }
                bool shown = i < abilities.Count;
                icon.gameObject.SetActive(shown);
                if (shown)
                {
                    icon.AssignAbility(abilities[i], info, playableCard);
                    Renderer renderer = icon.GetComponent<Renderer>();
                    if (material != null && renderer != null)
                    {
                        renderer.sharedMaterial = material;
                    }
                }
                else
                {
                    icon.ClearAbility();
                }
            }
        }

        public void SetInteractionEnabled(bool interactionEnabled)
        {
            foreach (AbilityIconInteractable icon in GetComponentsInChildren<AbilityIconInteractable>(true))
            {
                icon.SetEnabled(interactionEnabled && icon.AbilityAssigned);
            }
        }

        public void OffsetDefaultIconsPosition(Vector2 offset)
        {
            foreach (GameObject group in defaultIconGroups)
            {
                if (!groupPositions.TryGetValue(group, out Vector3 original))
                {
                    groupPositions[group] = original = group.transform.localPosition;
                }
                group.transform.localPosition = original + (Vector3)offset;
            }
        }
    }

    public class CardStatIcons : MonoBehaviour { }

    // One ability icon; it answers clicks only while enabled and showing an ability.
    public class AbilityIconInteractable : MonoBehaviour
    {
        public Ability ability;
        public bool interactionEnabled = true;

        public bool AbilityAssigned { get; private set; }

        public Vector3 OriginalLocalPosition { get; set; }

        public void AssignAbility(Ability ability, CardInfo info = null, PlayableCard playableCard = null)
        {
            this.ability = ability;
            AbilityAssigned = true;
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material.mainTexture = ResourceBank.Get<Texture>("Art/Cards/AbilityIcons/ability_" + ability);
            }
        }

        public void ClearAbility()
        {
            ability = Ability.None;
            AbilityAssigned = false;
        }

        public void SetEnabled(bool enabled)
        {
            interactionEnabled = enabled;
        }
    }
}
