// Stand-in for the game (Assembly-CSharp): the game code that reaches a card's model through a
// cast of its controller (the plug-in's extension transpiler rewrites each of these calls).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    // A behaviour on a card's object that is not one of its abilities.
    public abstract class SpecialCardBehaviour : ManagedBehaviour
    {
        public PlayableCard PlayableCard => GetComponent<PlayableCard>();
    }

    // Arms the disk it rides on.
    public class BountyHunter : SpecialCardBehaviour
    {
        public DiskCardWeapon weapon;

        private void Awake()
        {
            (PlayableCard.Anim as DiskCardAnimationController).SetWeaponMesh(weapon);
        }
    }

    public class DiskTalkingCard : SpecialCardBehaviour
    {
        public void SetWeaponMesh(DiskCardWeapon weapon)
        {
            (PlayableCard.Anim as DiskCardAnimationController).SetWeaponMesh(weapon);
        }
    }

    // Shows the card's face as a hologram on its disk.
    public class HologramPortrait : CardAppearanceBehaviour
    {
        public GameObject hologramPrefab;

        public override void ApplyAppearance()
        {
            (Card.Anim as DiskCardAnimationController).SpawnHoloPortrait(hologramPrefab);
        }
    }

    // Fires at each card that lands opposite: the turret shows on waking and aims at the target.
    public class Sentry : AbilityBehaviour
    {
        private void Awake()
        {
            (Card.Anim as DiskCardAnimationController).ShowWeaponAnim();
        }

        public IEnumerator FireAtOpposingSlot(PlayableCard otherCard)
        {
            (Card.Anim as DiskCardAnimationController).AimWeaponAnim(otherCard.transform.position);
            yield return new WaitForSeconds(0.25f);
        }
    }

    // Before dying, the card latches onto another card on the board; a disk's claw aims at it.
    public class Latch : AbilityBehaviour
    {
        public CardSlot latchTarget;

        public IEnumerator OnPreDeathAnimation(bool wasSacrifice)
        {
            latchTarget = Singleton<BoardManager>.Instance.AllSlots.Find(slot => slot.Card != null && slot.Card != Card);
            DiskCardAnimationController anim = Card.Anim as DiskCardAnimationController;
            if (anim != null && latchTarget != null)
            {
                anim.ShowWeaponAnim();
                anim.AimWeaponAnim(latchTarget.transform.position);
                yield return new WaitForSeconds(0.3f);
            }
        }
    }

    public class PlayerHand : ManagedBehaviour
    {
        public PlayableCard selectedCard;

        // A card picked to play shows what it will cost in blood.
        public void OnCardSelected(PlayableCard card)
        {
            selectedCard = card;
            (card.Anim as PaperCardAnimationController).PlayBloodCostParticles();
        }
    }

    public class Part3CombatPhaseManager : ManagedBehaviour
    {
        public void VisualizeStartSniperAbility(PlayableCard sniper)
        {
            (sniper.Anim as DiskCardAnimationController).ShowWeaponAnim();
        }

        public void VisualizeAimSniperAbility(PlayableCard sniper, CardSlot targetSlot)
        {
            (sniper.Anim as DiskCardAnimationController).AimWeaponAnim(targetSlot.transform.position);
        }

        // A blocked attacker lowers its weapon.
        public IEnumerator ShowCardBlocked(PlayableCard card)
        {
            (card.Anim as DiskCardAnimationController).HideWeaponAnim();
            yield return new WaitForSeconds(0.25f);
        }
    }

    public class ChessboardEnemyBattleSequencer : ManagedBehaviour
    {
        public void GlitchOutCard(PlayableCard card)
        {
            (card.Anim as PaperCardAnimationController).PlayGlitchOutAnimation();
        }
    }

    // The drive scans the card as a hologram while it modifies it.
    public class DiskDriveModSequencer : ManagedBehaviour
    {
        public IEnumerator ModifyCardSequence(PlayableCard card)
        {
            (card.Anim as DiskCardAnimationController).SetHologramShown(true, null);
            yield return new WaitForSeconds(0.5f);
            (card.Anim as DiskCardAnimationController).SetHologramShown(false, null);
        }
    }

    // The last battle ends with the opponent's cards glitching away one by one.
    public class LeshyGoodbyeBattleSequencer : ManagedBehaviour
    {
        public IEnumerator EndSceneSequence()
        {
            List<CardSlot> slots = Singleton<BoardManager>.Instance.opponentSlots;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Card != null)
                {
                    (slots[i].Card.Anim as PaperCardAnimationController).PlayGlitchOutAnimation();
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }
    }

    // A new side-deck card materialises from a hologram.
    public class ModifySideDeckSequencer : ManagedBehaviour
    {
        public List<PlayableCard> sideDeck = new List<PlayableCard>();

        public IEnumerator CreateAndInsertCard(CardInfo info)
        {
            PlayableCard card = CardSpawner.SpawnPlayableCard(info);
            card.transform.SetParent(transform, false);
            (card.Anim as DiskCardAnimationController).SetHologramShown(true, null);
            yield return new WaitForSeconds(0.25f);
            (card.Anim as DiskCardAnimationController).SetHologramShown(false, null);
            sideDeck.Add(card);
        }
    }

    // Puts a photographed card back on its slot; a restored card has no portrait of its own yet.
    public class PhotographerSnapshotManager : ManagedBehaviour
    {
        public IEnumerator ApplySlotState(CardSlot slot, CardInfo info)
        {
            if (slot.Card != null)
            {
                Destroy(slot.Card.gameObject);
                slot.Card = null;
            }
            if (info == null)
                yield break;
            PlayableCard card = CardSpawner.SpawnPlayableCard(info);
            yield return Singleton<BoardManager>.Instance.AssignCardToSlot(card, slot, 0f, null, false);
            (card.Anim as WizardCardAnimationController).WizardPortrait = null;
        }
    }

    // Waits for the player to look at the given view, then shows the tutorial card's blood cost.
    public class Tutorial1BattleSequencer : ManagedBehaviour
    {
        public PlayableCard tutorialCard;

        public IEnumerator WaitForViewChange(View view)
        {
            while (Singleton<ViewManager>.Instance.CurrentView != view)
                yield return null;
            (tutorialCard.Anim as PaperCardAnimationController).PlayBloodCostParticles();
        }
    }
}
