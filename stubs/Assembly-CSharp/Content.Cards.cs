// Stand-in for the game (Assembly-CSharp): the card prefabs of each temple (paper, giant,
// gravestone, disk, wizard; playable and selectable), built in code and registered in Resources.
using UnityEngine;

namespace DiskCardGame
{
    public static partial class GameContent
    {
        private const string Cards = "Prefabs/Cards/";
        private const string CardAnimator = "Animation/Cards/PaperCards/Card";

        private static void RegisterCards()
        {
            // Each prefab is assembled from empty meshes, blank materials and bare particle
            // systems, unlike the game's card prefabs, which carry their real models, textures and
            // effects.
            Prefab(Cards + "PlayableCard", PaperCard("PlayableCard", true, false));
            Prefab(Cards + "PlayableCard_Giant", PaperCard("PlayableCard_Giant", true, true));
            Prefab(Cards + "SelectableCard", PaperCard("SelectableCard", false, false));
            Prefab(Cards + "PlayableCard_Grimora", GravestoneCard("PlayableCard_Grimora", true));
            Prefab(Cards + "SelectableCard_Grimora", GravestoneCard("SelectableCard_Grimora", false));
            Prefab(Cards + "PlayableCard_Part3", DiskCard("PlayableCard_Part3", true));
            Prefab(Cards + "SelectableCard_Part3", DiskCard("SelectableCard_Part3", false));
            Prefab(Cards + "PlayableCard_Magnificus", CanvasCard("PlayableCard_Magnificus"));
        }

        // The root of every card: the card, its one enabled controller, the animator and the
        // keyframe receivers; a selectable card also keeps its dust particles as a direct child.
        private static T CardRoot<T>(string name, bool playable, string animator) where T : CardAnimationController
        {
            GameObject root = Obj(name);
            root.AddComponent(playable ? typeof(PlayableCard) : typeof(SelectableCard));
            T anim = root.AddComponent<T>();
            Animator animatorComponent = anim.anim = root.AddComponent<Animator>();
            animatorComponent.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(animator);
            root.AddComponent<AudioKeyframeEvents>().sounds.Add("card_flip");
            if (!playable)
                root.GetComponent<SelectableCard>().dustParticles = Particles("DustParticles", root.transform);
            return anim;
        }

        // The card renderer under an animated "Anim" parent.
        private static MeshRenderer CardRenderer(Component root, string name, int materials = 1)
        {
            Transform animParent = Obj("Anim", root.transform).transform;
            return Part(name, animParent, default, materials);
        }

        private static PaperRenderStatsLayer PaperLayer<T>(MeshRenderer renderer, bool enabled) where T : PaperRenderStatsLayer
        {
            T layer = renderer.gameObject.AddComponent<T>();
            layer.bendableCardRenderer = renderer.transform.Find("Bendable")?.GetComponent<Renderer>() ?? Part("Bendable", renderer.transform, default, 2);
            layer.bendable = true;
            layer.enabled = enabled;
            return layer;
        }

        private static GameObject PaperCard(string name, bool playable, bool giant)
        {
            PaperCardAnimationController anim = giant
                ? CardRoot<GiantCardAnimationController>(name, playable, CardAnimator + "_Giant")
                : CardRoot<PaperCardAnimationController>(name, playable, CardAnimator);
            MeshRenderer renderer = CardRenderer(anim, "CardBase", 2);
            if (giant)
            {
                // A giant's renderer sits at the giant offset and scale.
                renderer.transform.localPosition = new Vector3(-1.67f, -0.52f, 0f);
                renderer.transform.localScale = new Vector3(4.4f, 2.1f, 1f);
                anim.gameObject.AddComponent<TableAnimationKeyframeEvents>();
            }
            anim.cardRenderer = renderer;
            PaperLayer<PaperRenderStatsLayer>(renderer, true);
            PaperParts(anim, renderer.transform);
            AbilityIcons(renderer.transform, "card", true, false);
            StatIcons(renderer.transform);
            SetSelectableParent(anim, renderer.transform);
            return anim.gameObject;
        }

        // The paper effects, under the card renderer.
        private static void PaperParts(PaperCardAnimationController anim, Transform renderer)
        {
            anim.sacrificeMarker = Part("SacrificeMarker", renderer).gameObject;
            anim.sacrificeMarker.SetActive(false);
            anim.sacrificeHoveringMarker = Part("SacrificeHoveringMarker", renderer).gameObject;
            anim.sacrificeHoveringMarker.SetActive(false);
            anim.damageMarks = Part("DamageMarks", renderer).gameObject;
            anim.damageMarks.SetActive(false);
            anim.damageParticles = Particles("DamageParticles", anim.damageMarks.transform);
            anim.deathParticles = Particles("DeathParticles", renderer);
            anim.dustParticles = Particles("DustParticles", renderer);
            anim.bloodCostParticles = Particles("BloodCostParticles", renderer);
            anim.sacrificeParticles = Particles("SacrificeParticles", renderer);
            anim.fishHookMarker = Part("FishHookMarker", renderer).gameObject;
            anim.fishHookMarker.SetActive(false);
        }

        private static void SetSelectableParent(CardAnimationController anim, Transform parent)
        {
            if (anim.TryGetComponent(out SelectableCard selectable))
                selectable.animationParent = parent;
        }

        // A gravestone: the stone under its pivot, its icons beside it (not under it), the arm.
        private static GameObject GravestoneCard(string name, bool playable)
        {
            GravestoneCardAnimationController anim = CardRoot<GravestoneCardAnimationController>(name, playable, "Animation/Cards/GravestoneCard/GravestoneCardAnim");
            MeshRenderer stone = CardRenderer(anim, "Gravestone");
            Transform pivot = Obj("GravestonePivot", stone.transform.parent, new Vector3(0f, 0.36f, 0f)).transform;
            stone.transform.SetParent(pivot, false);
            stone.transform.localScale = new Vector3(0.635f, 0.635f, 0.2f);
            anim.cardRenderer = stone;
            stone.gameObject.AddComponent<GravestoneRenderStatsLayer>();
            AbilityIcons(pivot, "gravestone", false, false);
            anim.armAnim = Obj<Animator>("Arm", pivot, new Vector3(0.4f, -0.3f, 0f));
            anim.damageMarks = Part("DamageMarks", stone.transform).gameObject;
            anim.damageMarks.SetActive(false);
            anim.negationLight = Obj("NegationLight", pivot, new Vector3(0f, 0.5f, -0.2f), false);
            Part("Glow", anim.negationLight.transform);
            anim.deathParticles = Particles("DeathParticles", pivot);
            SetSelectableParent(anim, pivot.parent);
            return anim.gameObject;
        }

        // A disk: the disk renderer ("Anim/CardBase", where the outside plug-in finds its cost
        // pieces) with its screen parts (Rails, ScreenFront, ScreenBack, Bottom, Top), energy
        // lights, gems, conduit, icons, and the shield, overclock, fuse, latch and weapon parts.
        private static GameObject DiskCard(string name, bool playable)
        {
            DiskCardAnimationController anim = CardRoot<DiskCardAnimationController>(name, playable, "Animation/Cards/DiskCards/DiskCardAnim");
            anim.GetComponent<Animator>().enabled = false;
            MeshRenderer disk = CardRenderer(anim, "CardBase");
            disk.transform.localScale = new Vector3(0.5263159f, 0.8000001f, 1f);
            disk.transform.localRotation = Quaternion.Euler(0f, -180f, 90f);
            anim.cardRenderer = disk;
            DiskRenderStatsLayer layer = disk.gameObject.AddComponent<DiskRenderStatsLayer>();
            Transform t = disk.transform;
            Part("Rails", t);
            Transform front = Part("ScreenFront", t).transform;
            Part("ScreenBack", t);
            Transform bottom = Part("Bottom", t, new Vector3(0f, -0.6f, 0f)).transform;
            Transform top = Part("Top", t, new Vector3(0f, 0.6f, 0f)).transform;
            layer.energyCells = Part("EnergyCostLights", top).transform;
            Transform bottomGems = Obj("Gems", bottom).transform, topGems = Obj("Gems", top).transform;
            Part("Gem_Green", bottomGems, new Vector3(-0.2f, 0f, 0f)).gameObject.SetActive(false);
            Part("Gem_Orange", bottomGems, new Vector3(0.2f, 0f, 0f)).gameObject.SetActive(false);
            Part("Gem_Blue", topGems).gameObject.SetActive(false);
            // The stat screen's gem squares, one renderer per GemType in its order.
            GameObject squares = Obj("GemSquares", front, new Vector3(0f, -0.3f, -0.01f));
            layer.gemSquares.Add(squares);
            foreach (GemType gem in new[] { GemType.Green, GemType.Orange, GemType.Blue })
                layer.gemRenderers.Add(Part("GemSquare_" + gem, squares.transform, new Vector3(((int)gem - 1) * 0.2f, 0f, 0f)));
            layer.conduitParent = Obj("Conduit", t, new Vector3(0f, 0.5f, 0f), false);
            layer.conduitParent.AddComponent<DiskCardConduitIcon>();
            Part("ConduitIcon", layer.conduitParent.transform);
            AbilityIcons(t, "disk", false, true);
            StatIcons(t);
            anim.shieldParent = DiskPart("Shield", t);
            anim.overclockedParent = DiskPart("Overclocked", t);
            anim.fuseParent = DiskPart("Fuse", t);
            anim.latchParent = DiskPart("Latch", t);
            anim.weaponParent = DiskPart("Weapon", t).transform;
            anim.holoPortraitParent = DiskPart("HoloPortrait", t).transform;
            anim.hologramMaterial = new Material(Shader.Find("Hologram")) { name = "hologram" };
            SetSelectableParent(anim, t);
            return anim.gameObject;
        }

        // A hidden part of the disk with one mesh.
        private static GameObject DiskPart(string name, Transform disk)
        {
            GameObject part = Obj(name, disk, default, false);
            Part(name + "Mesh", part.transform);
            return part;
        }

        // A wizard card: a paper body whose one layer is the canvas one (a plain paper layer is
        // added beside it only when the card turns to paper).
        private static GameObject CanvasCard(string name)
        {
            WizardCardAnimationController anim = CardRoot<WizardCardAnimationController>(name, true, CardAnimator);
            MeshRenderer renderer = CardRenderer(anim, "CardBase", 2);
            anim.cardRenderer = renderer;
            PaperLayer<CanvasRenderStatsLayer>(renderer, true);
            AbilityIcons(renderer.transform, "canvas", false, false);
            StatIcons(renderer.transform);
            return anim.gameObject;
        }
    }
}
