// Stand-in for the game (Assembly-CSharp): the node where the player builds a totem from a top
// and an ability bottom.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DiskCardGame
{
    // Members in this order: the plug-in names `<>c.<GenerateTotemChoices>b__26_0(Ability)`, so
    // GenerateTotemChoices is member 26 (the fields 0-25 before it) and its first lambda is the
    // static ability predicate.
    public class BuildTotemSequencer : ManagedBehaviour
    {
        public GameObject totemPrefab;                                     // 0
        public GameObject bottomPiecePrefab;                               // 1
        public GameObject topPiecePrefab;                                  // 2
        public Transform totemParent;                                      // 3
        public Transform choicesParent;                                    // 4
        public Transform builtTotemParent;                                 // 5
        public List<Ability> learnedAbilities = new List<Ability>();      // 6
        public List<Ability> abilityChoices = new List<Ability>();        // 7
        public List<GameObject> choicePieces = new List<GameObject>();    // 8
        public GameObject builtTotem;                                      // 9
        public Ability chosenAbility;                                      // 10
        public bool abilityChosen;                                         // 11
        public bool choicesShown;                                          // 12
        public int choiceCount = 3;                                        // 13
        public int randomSeed;                                             // 14
        public float pieceSpacing = 0.75f;                                 // 15
        public float pieceRiseDuration = 0.2f;                             // 16
        public float pieceRiseDelay = 0.05f;                               // 17
        public float assembleDuration = 0.3f;                              // 18
        public float leaveDuration = 0.2f;                                 // 19
        public Vector3 totemPosition = new Vector3(0f, 0f, 0.5f);         // 20
        public Vector3 choicesPosition = new Vector3(0f, 0f, -0.5f);      // 21
        public Vector3 pieceRiseOffset = new Vector3(0f, -0.3f, 0f);      // 22
        public string placeSound = "totem_place";                          // 23
        public string chooseSound = "totem_choose";                        // 24
        public string buildSound = "totem_build";                          // 25

        // 26. Only abilities whose info allows a totem bottom are offered: the predicate reads
        // each ability's registered info, so an ability never registered fails it.
        public List<Ability> GenerateTotemChoices(List<Ability> abilities)
        {
            List<Ability> usable = abilities.FindAll(x => AbilitiesUtil.GetInfo(x).metaCategories.Contains(AbilityMetaCategory.Part1Modular));
            System.Random random = new System.Random(randomSeed);
            abilityChoices = usable.OrderBy(_ => random.Next()).Take(choiceCount).ToList();
            return abilityChoices;
        }
    }
}
