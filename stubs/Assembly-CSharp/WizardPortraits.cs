// Stand-in for the game (Assembly-CSharp): the wizard portrait board (portrait slots and their manager).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    // A board object that reacts to card triggers without being a card.
    public abstract class NonCardTriggerReceiver : ManagedBehaviour
    {
        public virtual bool RespondsToOtherCardResolve(PlayableCard otherCard) => false;

        public virtual IEnumerator OnOtherCardResolve(PlayableCard otherCard)
        {
            yield break;
        }

        public virtual bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) => false;

        public virtual IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer)
        {
            yield break;
        }
    }

    public class WizardPortraitSlotManager : Singleton<WizardPortraitSlotManager>
    {
        public List<WizardBattlePortraitSlot> playerSlots = new List<WizardBattlePortraitSlot>();
        public List<WizardBattlePortraitSlot> opponentSlots = new List<WizardBattlePortraitSlot>();
        public List<Renderer> slotBorderRenderers = new List<Renderer>();

        public WizardBattlePortraitSlot GetPortraitSlotForCardSlot(CardSlot slot)
        {
            if (slot == null)
                return null;
            foreach (WizardBattlePortraitSlot portraitSlot in slot.IsPlayerSlot ? playerSlots : opponentSlots)
            {
                if (portraitSlot != null && portraitSlot.cardSlot == slot)
                    return portraitSlot;
            }
            return null;
        }

        // Shows or hides the slots' borders.
        public void SetSlotsShown(bool shown, bool immediate)
        {
            foreach (Renderer border in slotBorderRenderers)
            {
                if (border != null)
                    border.enabled = shown;
            }
        }
    }

    // One portrait slot over a card slot: the summoned portrait, its stats panel (numbers and
    // ability icons), the opponent's queued-card frame, the glow slot and the impact particles.
    public class WizardBattlePortraitSlot : NonCardTriggerReceiver
    {
        private const string PortraitPath = "Prefabs/FinaleMagnificus/Wizard3DPortrait_";

        public CardSlot cardSlot;
        public bool glitched;

        public Transform statsPanelParent;
        public MeshFilter attackNumber;
        public MeshFilter healthNumber;
        public List<Mesh> numberMeshes = new List<Mesh>();
        public List<Renderer> abilityIconRenderers = new List<Renderer>();

        public Transform queueCardParent;
        public Card queueCard;
        public Animator queueCardAnim;

        public Transform glowSlotParent;
        public ParticleSystem glowSlotParticles;
        public List<Renderer> glowEdgeRenderers = new List<Renderer>();

        public ParticleSystem projectileSmoke;
        public ParticleSystem projectileDust;

        private int prevHealthValue;

        public CardSlot CardSlot => cardSlot;

        public WizardBattle3DPortrait WizardPortrait { get; set; }

        public override void ManagedUpdate()
        {
            // The panel follows the card's health while it is shown.
            PlayableCard card = cardSlot != null ? cardSlot.Card : null;
            if (WizardPortrait != null && card != null && statsPanelParent.gameObject.activeSelf &&
                card.Health != prevHealthValue)
            {
                ShowStatsPanel();
            }
        }

        public override bool RespondsToOtherCardResolve(PlayableCard otherCard) =>
            otherCard != null && cardSlot != null && otherCard.Slot == cardSlot;

        // The view switch and lock, and the duel disk's sound, are the calls the plug-in's
        // transpiler guards; the summon runs nested.
        public override IEnumerator OnOtherCardResolve(PlayableCard otherCard)
        {
            ViewManager.Instance.SwitchToView(View.Board, false, false);
            ViewManager.Instance.Controller.LockState = ViewLockState.Locked;
            if (otherCard.OpponentCard && otherCard.OriginatedFromQueue && queueCardParent.gameObject.activeSelf)
            {
                queueCardAnim.Play("hidden", 0, 0f);
                queueCardParent.gameObject.SetActive(false);
            }
            MagnificusDuelDisk.Instance.OnCardPlayed();
            yield return SummonAnimation(otherCard);
            ViewManager.Instance.Controller.LockState = ViewLockState.Unlocked;
        }

        // Opens the queued-card frame on the card the opponent queued for this slot.
        public void ShowQueuedCard(PlayableCard card)
        {
            queueCardParent.gameObject.SetActive(true);
            queueCard.SetInfo(card.Info);
            queueCardAnim.Play("shown", 0, 0f);
        }

        public IEnumerator SummonAnimation(PlayableCard card)
        {
            GameObject prefab = ResourceBank.Get<GameObject>(PortraitPath + (glitched ? "Glitched" : card.Info.name));
            glowSlotParent.gameObject.SetActive(true);
            ParticleSystem.EmissionModule emission = glowSlotParticles.emission;
            emission.rateOverTime = 10f;
            glowSlotParticles.Play();
            yield return new WaitForSeconds(0.25f);

            InstantiateWizardPortrait(card, prefab);
            WizardPortrait.PlaySpawnAnimation(false);
            yield return new WaitForSeconds(0.25f);

            // Player cards show their own stats; the opponent's show on the slot's panel.
            if (!cardSlot.IsPlayerSlot)
                ShowStatsPanel();
        }

        public void InstantiateWizardPortrait(PlayableCard card, GameObject portraitPrefab)
        {
            WizardBattle3DPortrait portrait = Instantiate(portraitPrefab, transform).GetComponent<WizardBattle3DPortrait>();
            portrait.transform.localPosition = Vector3.zero;
            portrait.transform.localRotation = Quaternion.identity;
            if (card.Info.gemsCost != null && card.Info.gemsCost.Count > 0)
                portrait.gemType = card.Info.gemsCost[0];
            WizardPortrait = portrait;
            if (card.Anim is WizardCardAnimationController anim)
                anim.WizardPortrait = portrait;
        }

        // Shape the plug-in's transpiler reads: one store of prevHealthValue, then the stock
        // ability display reading the info's Abilities, ending in ret.
        public void ShowStatsPanel()
        {
            PlayableCard card = cardSlot.Card;
            if (card == null)
                return;
            statsPanelParent.gameObject.SetActive(true);
            attackNumber.mesh = NumberMesh(card.Attack);
            healthNumber.mesh = NumberMesh(card.Health);
            prevHealthValue = card.Health;

            List<Ability> abilities = card.Info.Abilities;
            for (int i = 0; i < abilityIconRenderers.Count; i++)
            {
                Renderer icon = abilityIconRenderers[i];
                icon.enabled = i < abilities.Count;
                if (i < abilities.Count)
                    icon.material.mainTexture = ResourceBank.Get<Texture>("Art/Cards/AbilityIcons/ability_" + abilities[i]);
            }
        }

        public void HideStatsPanel(float delay)
        {
            if (delay <= 0f || !isActiveAndEnabled)
                statsPanelParent.gameObject.SetActive(false);
            else
                StartCoroutine(HideStatsPanelAfter(delay));
        }

        private IEnumerator HideStatsPanelAfter(float delay)
        {
            yield return new WaitForSeconds(delay);
            statsPanelParent.gameObject.SetActive(false);
        }

        public override bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) =>
            deathSlot != null && deathSlot == cardSlot;

        public override IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer)
        {
            if (WizardPortrait != null)
            {
                WizardPortrait.PlayDeathAnimation(0.5f);
                WizardPortrait = null;
            }
            if (statsPanelParent.gameObject.activeSelf)
                HideStatsPanel(0.5f);
            glowSlotParent.gameObject.SetActive(false);
            yield return new WaitForSeconds(0.5f);
        }

        public void PlayProjectileImpact(Vector3 position, GemType gemType)
        {
            projectileSmoke.transform.position = position;
            projectileSmoke.Play();
            projectileDust.transform.position = position;
            projectileDust.Play();
            AudioController.Instance.PlaySound3D("wizard_projectileimpact", MixerGroup.TableObjectsSFX, position);
        }

        private Mesh NumberMesh(int value) =>
            numberMeshes.Count == 0 ? null : numberMeshes[Mathf.Clamp(value, 0, numberMeshes.Count - 1)];
    }
}
