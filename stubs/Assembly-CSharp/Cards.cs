// Stand-in for the game (Assembly-CSharp): cards, card data, abilities and appearances, with the
// plain behaviour the plug-in's patches act on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DiskCardGame
{
    public enum Ability
    {
        None, Flying, Reach, Sharp, Brittle, CellBuffSelf, ConduitNull, ConduitBuffAttack,
        GainGemOrange, GainGemGreen, GainGemBlue, GainGemTriple
    }

    public enum AbilityMetaCategory { Part1Modular, Part3Modular }

    public enum Trait { None, Giant }

    public class AbilityInfo : ScriptableObject
    {
        public Ability ability;
        public bool conduit;
        public List<AbilityMetaCategory> metaCategories = new List<AbilityMetaCategory>();
    }

    public static class AbilitiesUtil
    {
        // The registered infos, one per ability of the game; an ability added without one has none.
        public static readonly List<AbilityInfo> AllData = System.Enum.GetValues(typeof(Ability)).Cast<Ability>()
            .Where(ability => ability != Ability.None)
            .Select(CreateInfo)
            .ToList();

        public static AbilityInfo GetInfo(Ability ability) => AllData.Find(info => info.ability == ability);

        private static AbilityInfo CreateInfo(Ability ability)
        {
            AbilityInfo info = ScriptableObject.CreateInstance<AbilityInfo>();
            info.name = ability.ToString();
            info.ability = ability;
            info.conduit = info.name.StartsWith("Conduit");
            info.metaCategories.Add(info.conduit || info.name.StartsWith("Cell")
                ? AbilityMetaCategory.Part3Modular : AbilityMetaCategory.Part1Modular);
            return info;
        }
    }

    public class CardModificationInfo
    {
        public List<Ability> abilities = new List<Ability>();
        public bool fromCardMerge;
        public bool fromTotem;
        public bool fromLatch;

        public CardModificationInfo() { }

        public CardModificationInfo(Ability ability)
        {
            abilities.Add(ability);
        }

        public bool HasConduitAbility() => abilities.Exists(ability => AbilitiesUtil.GetInfo(ability)?.conduit == true);
    }

    public class CardInfo : ScriptableObject
    {
        public CardTemple temple;
        public int baseAttack;
        public int baseHealth;
        public int cost;
        public int bonesCost;
        public int energyCost;
        public List<GemType> gemsCost = new List<GemType>();
        public List<Ability> abilities = new List<Ability>();
        public List<Trait> traits = new List<Trait>();
        public List<CardAppearanceBehaviour.Appearance> appearanceBehaviour = new List<CardAppearanceBehaviour.Appearance>();
        public GameObject animatedPortrait;
        private List<CardModificationInfo> mods = new List<CardModificationInfo>();

        public int BloodCost => cost;
        public int BonesCost => bonesCost;
        public int EnergyCost => energyCost;
        public List<GemType> GemsCost => gemsCost;
        public int Attack => baseAttack;
        public int Health => baseHealth;
        public GameObject AnimatedPortrait => animatedPortrait;
        public List<CardModificationInfo> Mods => mods;

        // The card's own abilities followed by those its mods add.
        public List<Ability> Abilities => abilities.Concat(mods.SelectMany(mod => mod.abilities)).ToList();

        public bool HasTrait(Trait trait) => traits.Contains(trait);

        public bool HasAbility(Ability ability) => Abilities.Contains(ability);

        public bool HasConduitAbility() => Abilities.Exists(ability => AbilitiesUtil.GetInfo(ability)?.conduit == true);
    }

    public partial class Card
    {
        [SerializeField] private CardInfo info;
        [SerializeField] private CardAnimationController anim;
        public CardAbilityIcons abilityIcons;
        public CardStatIcons statIcons;
        public Texture defaultCardback;
        [System.NonSerialized] private CardRenderInfo renderInfo;

        public CardInfo Info => info;

        public CardRenderInfo RenderInfo => renderInfo ?? (renderInfo = new CardRenderInfo());

        // The card's own controller: the one set on the prefab, else the first on the card.
        public CardAnimationController Anim => anim != null ? anim : anim = GetComponent<CardAnimationController>();

        public RenderStatsLayer StatsLayer => Anim != null ? Anim.StatsLayer : GetComponentInChildren<RenderStatsLayer>(true);

        // The model's ability icons; a prefab that leaves them unset uses the first under the card.
        public CardAbilityIcons AbilityIcons =>
            abilityIcons != null ? abilityIcons : abilityIcons = GetComponentInChildren<CardAbilityIcons>(true);

        public virtual void SetInfo(CardInfo info)
        {
            this.info = info;
            ApplyAppearanceBehaviours(info.appearanceBehaviour);
            RenderCard();
        }

        public void RenderCard()
        {
            UpdateRenderInfo(RenderInfo);
            RenderStatsLayer layer = StatsLayer;
            if (layer != null)
            {
                layer.RenderCard(RenderInfo);
            }
        }

        // Renders the card's live-rendered layer again with the current info.
        public void UpdateLiveRenderedCard()
        {
            if (StatsLayer is RenderLiveStatsLayer)
            {
                RenderCard();
            }
        }

        protected virtual void UpdateRenderInfo(CardRenderInfo renderInfo)
        {
            renderInfo.baseInfo = Info;
        }

        // Adds the appearance behaviours the info names (once each) and applies them.
        public void ApplyAppearanceBehaviours(List<CardAppearanceBehaviour.Appearance> appearances)
        {
            foreach (CardAppearanceBehaviour.Appearance appearance in appearances)
            {
                System.Type type = CardAppearanceBehaviour.GetBehaviourType(appearance);
                if (type == null)
                {
                    continue;
                }
                CardAppearanceBehaviour behaviour = GetComponents<CardAppearanceBehaviour>()
                    .FirstOrDefault(item => item.GetType() == type);
                if (behaviour == null)
                {
                    behaviour = (CardAppearanceBehaviour)gameObject.AddComponent(type);
                }
                behaviour.ApplyAppearance();
            }
        }
    }

    public partial class PlayableCard
    {
        public List<CardModificationInfo> temporaryMods = new List<CardModificationInfo>();

        public CardSlot Slot { get; set; }
        public bool Dead { get; set; }
        public bool OpponentCard { get; set; }
        public bool OriginatedFromQueue { get; set; }
        public bool OnBoard => Slot != null;
        public int EnergyCost => Info.EnergyCost;
        public int Attack => Info.Attack + GetPassiveAttackBuffs();
        public int Health => Info.Health;

        public override void SetInfo(CardInfo info)
        {
            base.SetInfo(info);
        }

        public bool HasAbility(Ability ability) =>
            Info.HasAbility(ability) || temporaryMods.Exists(mod => mod.abilities.Contains(ability));

        // Without an opposing card, or flying over one that cannot reach, the card hits the player.
        public bool CanAttackDirectly(CardSlot opposingSlot) =>
            opposingSlot.Card == null || HasAbility(Ability.Flying) && !opposingSlot.Card.HasAbility(Ability.Reach);

        // Buffs from the board around the card; the plain board gives none of its own.
        public int GetPassiveAttackBuffs()
        {
            return 0;
        }

        // Seconds the death animations take (the gravestone's fall ends at 0.45 s).
        private const float DeathAnimationLength = 0.5f;

        // The card dies: its model plays its death and the board's other trigger receivers answer
        // while it still holds its slot; once the animation has played it leaves the slot and is
        // destroyed.
        public IEnumerator Die(bool wasSacrifice, PlayableCard killer = null, bool playSound = true)
        {
            CardSlot deathSlot = Slot;
            Dead = true;
            Anim.PlayDeathAnimation(playSound);
            bool fromCombat = !wasSacrifice && killer != null;
            foreach (NonCardTriggerReceiver receiver in FindObjectsOfType<NonCardTriggerReceiver>())
            {
                if (receiver != null && receiver.RespondsToOtherCardDie(this, deathSlot, fromCombat, killer))
                    yield return receiver.OnOtherCardDie(this, deathSlot, fromCombat, killer);
            }
            yield return new WaitForSeconds(DeathAnimationLength);
            UnassignFromSlot();
            Destroy(gameObject);
        }

        public void UnassignFromSlot()
        {
            if (Slot != null && Slot.Card == this)
            {
                Slot.Card = null;
            }
            Slot = null;
        }

        protected override void UpdateRenderInfo(CardRenderInfo renderInfo)
        {
            base.UpdateRenderInfo(renderInfo);
            renderInfo.temporaryMods = temporaryMods;
        }
    }

    public partial class SelectableCard
    {
        public Transform animationParent;
        public Vector3 localRotationOffset;
        public ParticleSystem dustParticles;
    }

    public abstract class CardAppearanceBehaviour : MonoBehaviour
    {
        public enum Appearance { None, AnimatedPortrait, GiantAnimatedPortrait }

        protected Card Card => GetComponent<Card>();

        public abstract void ApplyAppearance();

        internal static System.Type GetBehaviourType(Appearance appearance) =>
            appearance == Appearance.AnimatedPortrait ? typeof(AnimatedPortrait) :
            appearance == Appearance.GiantAnimatedPortrait ? typeof(GiantAnimatedPortrait) :
            null;
    }

    // Shows the info's animated portrait live: the plain paper layer becomes a live-rendered one.
    public class AnimatedPortrait : CardAppearanceBehaviour
    {
        protected virtual bool Giant => false;

        public override void ApplyAppearance()
        {
            PaperRenderStatsLayer paper = Card.GetComponentsInChildren<PaperRenderStatsLayer>(true)
                .FirstOrDefault(layer => layer.GetType() == typeof(PaperRenderStatsLayer));
            if (paper != null && Card.StatsLayer == paper)
            {
                GameObject holder = paper.gameObject;
                Renderer bendableRenderer = paper.bendableCardRenderer;
                bool bendable = paper.bendable;
                bool enabledLayer = paper.enabled;
                DestroyImmediate(paper);
                RenderLiveStatsLayer live = holder.AddComponent<RenderLiveStatsLayer>();
                live.bendableCardRenderer = bendableRenderer;
                live.bendable = bendable;
                live.giant = Giant;
                live.enabled = enabledLayer;
            }

            CardRenderInfo renderInfo = Card.RenderInfo;
            renderInfo.prefabPortrait = Card.Info.AnimatedPortrait;
            renderInfo.hidePortrait = true;
            if (Giant)
            {
                renderInfo.baseTextureOverride = ResourceBank.Get<Texture>("Art/Cards/card_empty_giant");
                renderInfo.defaultAbilitiesOffset = new Vector2(0f, -0.034f);
            }
        }
    }

    public class GiantAnimatedPortrait : AnimatedPortrait
    {
        protected override bool Giant => true;
    }

    // Offsets the tiling of one of its renderer's materials (the offset it keeps is the one drawn).
    public class SetMaterialTiling : MonoBehaviour
    {
        [SerializeField] private int materialIndex;
        public Vector2 offset;

        public int MaterialIndex => materialIndex;

        public void AdjustOffset(Vector2 offset)
        {
            this.offset = offset;
        }
    }

    // Receivers of the card animations' keyframe events (sounds; table thumps for giants). The
    // stand-in's clips have no keyframes, so only the serialized settings are kept.
    public class AudioKeyframeEvents : MonoBehaviour
    {
        public List<string> sounds = new List<string>();
    }

    public class TableAnimationKeyframeEvents : MonoBehaviour { }
}
