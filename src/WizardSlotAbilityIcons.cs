namespace DiskCardGame.Patches;

/// <summary>
/// Shows on a portrait slot's stats panel the abilities that its card shows now: the info's
/// abilities and those its temporary mods add, one icon each, the rest hidden. The stock display
/// shows only the info's base abilities.
/// </summary>
internal sealed class WizardSlotAbilityIcons : MonoBehaviour
{
    private WizardBattlePortraitSlot slot;

    internal void Initialize(WizardBattlePortraitSlot slot) => this.slot = slot;

    internal void Refresh(PlayableCard card)
    {
        var abilities = card == null ? new List<Ability>() : card.Info.Abilities
            .Concat(card.temporaryMods.SelectMany(mod => mod.abilities)).Distinct().ToList();
        for (int i = 0; i < slot.abilityIconRenderers.Count; i++)
        {
            Renderer icon = slot.abilityIconRenderers[i];
            icon.enabled = i < abilities.Count;
            if (i < abilities.Count)
                icon.material.mainTexture = ResourceBank.Get<Texture>("Art/Cards/AbilityIcons/ability_" + abilities[i]);
        }
    }
}
