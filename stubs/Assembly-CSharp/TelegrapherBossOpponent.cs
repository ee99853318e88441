// Stand-in for the game (Assembly-CSharp): the boss who sends its cards down a wire onto the board.
using System;
using System.Collections;
using System.Collections.Generic;
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    // Members in this order: the plug-in names `<>c__DisplayClass20_0.<SendCardSequence>b__5` and
    // `b__6`, so SendCardSequence is member 20 (the fields 0-19 before it) and its sixth and
    // seventh lambdas, both in its first-scope closure, show and hide the card's hologram.
    public class TelegrapherBossOpponent : ManagedBehaviour
    {
        public Transform wireStart;                                   // 0
        public Transform wireEnd;                                     // 1
        public GameObject wireObject;                                 // 2
        public Renderer wireRenderer;                                 // 3
        public Material wireIdleMaterial;                             // 4
        public Material wireSendingMaterial;                          // 5
        public float sendHeight = 0.5f;                               // 6
        public float stepDuration = 0.1f;                             // 7
        public float landDuration = 0.15f;                            // 8
        public List<PlayableCard> sentCards = new List<PlayableCard>(); // 9
        public List<CardInfo> cardsToSend = new List<CardInfo>();     // 10
        public int cardsPerTurn = 1;                                  // 11
        public int turnsBetweenSends = 1;                             // 12
        public int turnsSinceSend;                                    // 13
        public bool sending;                                          // 14
        public bool wireShown;                                        // 15
        public string sendSound = "telegrapher_send";                 // 16
        public string landSound = "telegrapher_land";                 // 17
        public Color sendColor = Color.cyan;                          // 18
        public Color idleColor = Color.white;                         // 19

        // 20. Each step is one lambda of the closure over card and slot, run in order: the card
        // travels down the wire, arrives above its slot as a hologram (b__5) and materialises
        // (b__6), then lands on the slot.
        public IEnumerator SendCardSequence(PlayableCard card, CardSlot slot)
        {
            sending = true;
            Transform start = wireStart != null ? wireStart : transform;
            Action[] steps =
            {
                () => sentCards.Add(card),                                                         // b__0
                () => card.gameObject.SetActive(true),                                             // b__1
                () => card.transform.SetParent(start, false),                                      // b__2
                () => card.transform.localPosition = Vector3.zero,                                 // b__3
                () => Tween.Position(card.transform, slot.transform.position + Vector3.up * sendHeight,
                    stepDuration, 0f, Tween.EaseOut),                                              // b__4
                () => (card.Anim as DiskCardAnimationController).SetHologramShown(true, null),     // b__5
                () => (card.Anim as DiskCardAnimationController).SetHologramShown(false, null),    // b__6
            };
            foreach (Action step in steps)
            {
                step();
                yield return new WaitForSeconds(stepDuration);
            }
            yield return Singleton<BoardManager>.Instance.AssignCardToSlot(card, slot, landDuration, null, true);
            sending = false;
        }
    }
}
