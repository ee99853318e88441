// Stand-in for the game (Assembly-CSharp): the board, its slots, card spawning and the board-wide
// moves that the plug-in follows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    public partial class CardSlot
    {
        public bool isPlayerSlot;
        public CardSlot opposingSlot;

        public PlayableCard Card { get; set; }

        public bool IsPlayerSlot => isPlayerSlot;
    }

    public partial class BoardManager
    {
        public List<CardSlot> playerSlots = new List<CardSlot>();
        public List<CardSlot> opponentSlots = new List<CardSlot>();

        public List<CardSlot> AllSlots => playerSlots.Concat(opponentSlots).ToList();

        // One `slot.Card = card; card.Slot = slot;` pair, then one read of resolveTriggers, and
        // the slot's rotation read once for the card's tween: the plug-in's transpilers find them.
        // The assignment and the resolveTriggers read come in the same step (no yield between):
        // the plug-in moves a wizard's portrait with its card there.
        public IEnumerator AssignCardToSlot(PlayableCard card, CardSlot slot, float transitionDuration = 0.1f,
            Action tweenCompleteCallback = null, bool resolveTriggers = true)
        {
            if (card.Slot != null && card.Slot.Card == card)
                card.Slot.Card = null;
            slot.Card = card;
            card.Slot = slot;
            card.transform.SetParent(slot.transform, true);
            Tween.LocalPosition(card.transform, Vector3.zero, transitionDuration, 0f, Tween.EaseOut, Tween.LoopType.None, null, tweenCompleteCallback);
            Tween.Rotation(card.transform, slot.transform.rotation, transitionDuration, 0f, Tween.EaseOut);
            if (resolveTriggers)
                yield return ResolveOnBoard(card);
            yield return new WaitForSeconds(transitionDuration);
        }

        // The board's other trigger receivers (portrait slots among them) answer the card resolving.
        private static IEnumerator ResolveOnBoard(PlayableCard card)
        {
            foreach (NonCardTriggerReceiver receiver in FindObjectsOfType<NonCardTriggerReceiver>())
            {
                if (receiver != null && receiver.RespondsToOtherCardResolve(card))
                    yield return receiver.OnOtherCardResolve(card);
            }
        }

        // The opponent queues a card behind one of its slots, to be played there later; on a
        // portrait board the slot's portrait slot shows the queued card's frame.
        public void QueueCardForSlot(PlayableCard card, CardSlot slot)
        {
            card.OpponentCard = true;
            card.OriginatedFromQueue = true;
            WizardPortraitSlotManager portraits = WizardPortraitSlotManager.Instance;
            WizardBattlePortraitSlot portraitSlot = portraits != null ? portraits.GetPortraitSlotForCardSlot(slot) : null;
            if (portraitSlot != null)
                portraitSlot.ShowQueuedCard(card);
        }

        // Seen from above with the player's row at the bottom: the player's row moves left, the
        // opponent's row right, and the end cards change rows. The first step empties every slot.
        public IEnumerator MoveAllCardsClockwise()
        {
            List<CardSlot> ring = playerSlots.AsEnumerable().Reverse().Concat(opponentSlots).ToList();
            List<PlayableCard> cards = ring.Select(slot => slot.Card).ToList();
            foreach (CardSlot slot in ring)
                slot.Card = null;
            yield return new WaitForSeconds(0.1f);
            for (int i = 0; i < ring.Count; i++)
            {
                if (cards[i] != null)
                    yield return AssignCardToSlot(cards[i], ring[(i + 1) % ring.Count], 0.1f, null, false);
            }
        }

        // Takes every card off the board.
        public virtual IEnumerator CleanUp()
        {
            foreach (CardSlot slot in AllSlots)
            {
                if (slot.Card != null)
                {
                    Destroy(slot.Card.gameObject);
                    slot.Card = null;
                }
            }
            yield break;
        }
    }

    public partial class BoardManager3D
    {
        // The table clears its cards, then waits for them to leave.
        public override IEnumerator CleanUp()
        {
            yield return base.CleanUp();
            yield return new WaitForSeconds(0.1f);
        }
    }

    public partial class CardSpawner
    {
        // The act's playable card prefab.
        public GameObject PlayableCardPrefab => Resources.Load<GameObject>("Prefabs/Cards/" + (SaveManager.SaveFile?.act switch
        {
            SaveAct.Part3 => "PlayableCard_Part3",
            SaveAct.Grimora => "PlayableCard_Grimora",
            SaveAct.Magnificus => "PlayableCard_Magnificus",
            _ => "PlayableCard"
        }));

        public GameObject GiantPlayableCardPrefab => Resources.Load<GameObject>("Prefabs/Cards/PlayableCard_Giant");

        // Two instantiation sites, each straight after its prefab getter: the plug-in picks the
        // card's model there.
        public static PlayableCard SpawnPlayableCard(CardInfo info)
        {
            GameObject cardObject = info.HasTrait(Trait.Giant)
                ? Instantiate(Instance.GiantPlayableCardPrefab)
                : Instantiate(Instance.PlayableCardPrefab);
            PlayableCard card = cardObject.GetComponent<PlayableCard>();
            card.SetInfo(info);
            return card;
        }
    }

    public class SelectableCardArray : ManagedBehaviour
    {
        public GameObject selectableCardPrefab;

        // One instantiation of selectableCardPrefab: the plug-in picks the card's model there.
        public SelectableCard CreateAndPlaceCard(CardInfo info, Vector3 cardPos)
        {
            GameObject cardObject = Instantiate(selectableCardPrefab);
            cardObject.transform.SetParent(transform, false);
            cardObject.transform.localPosition = cardPos;
            SelectableCard card = cardObject.GetComponent<SelectableCard>();
            card.SetInfo(info);
            return card;
        }
    }

    public partial class TurnManager
    {
        // The battle's opening phase; the stand-in's board is built with its scene, so it has
        // nothing left to prepare.
        public IEnumerator SetupPhase()
        {
            yield break;
        }
    }

    public partial class ConduitCircuitManager
    {
        // A slot is in a circuit when a conduit card sits on each side of it in its row; those
        // two cards are the circuit's conduits.
        public List<PlayableCard> GetConduitsForSlot(CardSlot slot)
        {
            List<PlayableCard> conduits = new List<PlayableCard>();
            BoardManager board = Singleton<BoardManager>.Instance;
            if (slot == null || board == null)
                return conduits;
            List<CardSlot> row = slot.IsPlayerSlot ? board.playerSlots : board.opponentSlots;
            int index = row.IndexOf(slot);
            if (index < 0)
                return conduits;
            PlayableCard left = row.Take(index).Select(other => other.Card).LastOrDefault(IsConduit);
            PlayableCard right = row.Skip(index + 1).Select(other => other.Card).FirstOrDefault(IsConduit);
            if (left != null && right != null)
            {
                conduits.Add(left);
                conduits.Add(right);
            }
            return conduits;
        }

        private static bool IsConduit(PlayableCard card) =>
            card != null && (card.Info.HasConduitAbility() || card.temporaryMods.Exists(mod => mod.HasConduitAbility()));
    }

    // The fish hook pulls an opponent's card across to the player's side.
    public class FishHookGrab : ManagedBehaviour
    {
        public CardSlot targetSlot;

        public void SetHookTargetSlot(CardSlot slot)
        {
            targetSlot = slot;
            (slot.Card.Anim as PaperCardAnimationController).SetMarkedForFishHook(true);
        }

        // The hooked card swings round to face the player (an eulerAngles turn the plug-in
        // filters), then lands in the opposing slot.
        public IEnumerator PullHook()
        {
            PlayableCard card = targetSlot.Card;
            CardSlot destination = targetSlot.opposingSlot;
            targetSlot.Card = null;
            card.OpponentCard = false;
            card.transform.eulerAngles = card.transform.eulerAngles + new Vector3(0f, 180f, 0f);
            yield return new WaitForSeconds(0.25f);
            yield return Singleton<BoardManager>.Instance.AssignCardToSlot(card, destination, 0.1f, null, true);
        }
    }

    // The base of the card abilities the plug-in reaches: a behaviour on the card's object.
    public abstract class AbilityBehaviour : ManagedBehaviour
    {
        public PlayableCard Card => GetComponent<PlayableCard>();
    }

    // Moves the card one slot along its row each turn, swapping with a card in the way and
    // turning back at the row's end.
    public class StrafeSwap : AbilityBehaviour
    {
        public bool movingLeft;

        // The first step settles the direction; the moves come after it.
        public IEnumerator DoStrafe(CardSlot toLeft, CardSlot toRight)
        {
            if ((movingLeft ? toLeft : toRight) == null)
                movingLeft = !movingLeft;
            CardSlot destination = movingLeft ? toLeft : toRight;
            if (destination == null)
                yield break;
            PlayableCard card = Card;
            CardSlot origin = card.Slot;
            PlayableCard swapped = destination.Card;
            yield return new WaitForSeconds(0.1f);
            yield return Singleton<BoardManager>.Instance.AssignCardToSlot(card, destination, 0.1f, null, true);
            if (swapped != null)
                yield return Singleton<BoardManager>.Instance.AssignCardToSlot(swapped, origin, 0.1f, null, true);
        }
    }
}
