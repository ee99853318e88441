// Stand-in for the game (Assembly-CSharp): the node where the player takes one card of a few.
using System.Collections;
using System.Collections.Generic;
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    // Members in this order: the plug-in names `<>c__DisplayClass13_0.<CardSelectionSequence>b__2`,
    // so CardSelectionSequence is member 13 (the fields 0-12 before it) and its third lambda is
    // the first-scope closure that materialises the chosen card.
    public class CardSingleChoicesSequencer : ManagedBehaviour
    {
        public GameObject selectableCardPrefab;                             // 0
        public Transform choicesParent;                                     // 1
        public List<SelectableCard> choiceCards = new List<SelectableCard>(); // 2
        public SelectableCard chosenCard;                                   // 3
        public float cardSpacing = 1.5f;                                    // 4
        public float riseDepth = 0.5f;                                      // 5
        public float riseDuration = 0.25f;                                  // 6
        public float riseDelayPerCard = 0.1f;                               // 7
        public float leaveDuration = 0.2f;                                  // 8
        public float materializeDelay = 0.25f;                              // 9
        public Vector3 chosenCardPosition = new Vector3(0f, 0f, -1f);      // 10
        public bool choicesShown;                                           // 11
        public int choicesTaken;                                            // 12

        // 13. The choices are laid out (a gravestone choice rises out of the ground), the
        // player picks one through ChooseCard, the others leave and the chosen card comes forward.
        public IEnumerator CardSelectionSequence(List<CardInfo> choices)
        {
            List<SelectableCard> cards = new List<SelectableCard>();
            SelectableCard chosen = null;
            Transform parent = choicesParent != null ? choicesParent : transform;
            for (int i = 0; i < choices.Count; i++)
            {
                SelectableCard card = Instantiate(selectableCardPrefab, parent).GetComponent<SelectableCard>();
                card.SetInfo(choices[i]);
                Vector3 position = new Vector3((i - (choices.Count - 1) / 2f) * cardSpacing, 0f, 0f);
                card.transform.localPosition = position;
                if (card.Anim is GravestoneCardAnimationController)
                {
                    card.transform.localPosition = position + Vector3.down * riseDepth;
                    Tween.LocalPosition(card.transform, position, riseDuration, i * riseDelayPerCard, Tween.EaseOut);
                }
                cards.Add(card);
            }
            choiceCards = cards;
            chosenCard = null;
            choicesShown = true;
            while (chosenCard == null)
                yield return null;
            chosen = chosenCard;
            choicesShown = false;
            choicesTaken++;

            // Lambdas in order: b__0 (closure), b__13_1 (static), b__2 (closure).
            List<SelectableCard> others = cards.FindAll(c => c != chosen);
            others.ForEach(c => Destroy(c.gameObject));
            Tween.LocalPosition(chosen.transform, chosenCardPosition, leaveDuration, 0f, Tween.EaseOut);
            CustomCoroutine.WaitThenExecute(materializeDelay,
                () => (chosen.Anim as DiskCardAnimationController).SetHologramShown(false, null));
            yield return new WaitForSeconds(leaveDuration);
        }

        public void ChooseCard(SelectableCard card)
        {
            if (choicesShown && choiceCards.Contains(card))
                chosenCard = card;
        }
    }
}
