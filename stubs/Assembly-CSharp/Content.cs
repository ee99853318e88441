// Stand-in for the game (Assembly-CSharp): the game's content built in code (board scenes, prefabs,
// art placeholders and a few cards), registered in the engine stand-in's Resources and SceneManager.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DiskCardGame
{
    public static partial class GameContent
    {
        // One board scene per act.
        public const string NatureBoard = "NatureBoard";
        public const string GrimoraBoard = "GrimoraBoard";
        public const string Part3Board = "Part3Board";
        public const string MagnificusBoard = "MagnificusBoard";

        // Card names: one card per temple, a giant Nature card, and three wizards (the green and
        // orange ones have 3D portraits, the blue one takes the glitched portrait).
        public const string NatureCard = "NatureBeast";
        public const string GiantCard = "NatureGiant";
        public const string UndeadCard = "UndeadSkeleton";
        public const string TechCard = "TechBot";
        public const string WizardCard = GreenMage;
        public const string GreenMage = "GreenMage";
        public const string OrangeMage = "OrangeMage";
        public const string BlueMage = "BlueMage";

        public static readonly string[] CardNames = { NatureCard, GiantCard, UndeadCard, TechCard, GreenMage, OrangeMage, BlueMage };

        private static bool registered;

        // A new CardInfo of that name each call (so a caller's changes stay its own); null for an
        // unknown name.
        public static CardInfo CardInfo(string name)
        {
            if (Array.IndexOf(CardNames, name) < 0)
                return null;
            CardInfo info = ScriptableObject.CreateInstance<CardInfo>();
            info.name = name;
            switch (name)
            {
                case NatureCard: Stats(info, CardTemple.Nature, 1, 2); info.cost = 1; break;
                case GiantCard: Stats(info, CardTemple.Nature, 4, 8); info.traits.Add(Trait.Giant); info.abilities.Add(Ability.Reach); break;
                case UndeadCard: Stats(info, CardTemple.Undead, 1, 1); info.bonesCost = 1; info.abilities.Add(Ability.Brittle); break;
                case TechCard: Stats(info, CardTemple.Tech, 1, 2); info.energyCost = 2; info.abilities.Add(Ability.Sharp); break;
                case GreenMage: Stats(info, CardTemple.Wizard, 1, 2); info.gemsCost.Add(GemType.Green); break;
                case OrangeMage: Stats(info, CardTemple.Wizard, 2, 1); info.gemsCost.Add(GemType.Orange); info.abilities.Add(Ability.Flying); break;
                case BlueMage: Stats(info, CardTemple.Wizard, 0, 3); info.gemsCost.Add(GemType.Blue); break;
            }
            return info;
        }

        private static void Stats(CardInfo info, CardTemple temple, int attack, int health)
        {
            info.temple = temple;
            info.baseAttack = attack;
            info.baseHealth = health;
        }

        // Registers every asset and scene builder once; later calls do nothing.
        public static void Register()
        {
            if (registered)
                return;
            registered = true;
            Resources.BuildingAssets = true;
            try
            {
                RegisterArt();
                RegisterCards();
                RegisterRenderCameras();
                RegisterPortraits();
            }
            finally
            {
                Resources.BuildingAssets = false;
            }
            SceneManager.RegisterSceneBuilder(NatureBoard, () => BuildBoard("CardRenderCamera", SaveAct.Part1, false));
            SceneManager.RegisterSceneBuilder(GrimoraBoard, () => BuildBoard("CardRenderCamera_Grimora", SaveAct.Grimora, false));
            SceneManager.RegisterSceneBuilder(Part3Board, () => BuildBoard("CardRenderCamera_Part3", SaveAct.Part3, false));
            SceneManager.RegisterSceneBuilder(MagnificusBoard, () => BuildBoard("CardRenderCamera_Magnificus", SaveAct.Magnificus, true));
        }

        // Blank art: a 1x1 texture, an empty mesh, a clip with a length and no curves.
        private static void RegisterArt()
        {
            Resources.Register("Art/Cards/card_back", Tex("card_back"));
            Resources.Register("Art/Cards/card_empty_giant", Tex("card_empty_giant"));
            foreach (string font in new[] { "Font", "Font_4", "Font_9", "Font_11", "Font_14", "Font_16" })
                Resources.Register("Art/Assets3D/AbilityIcons3d/" + font, new Mesh { name = font });
            foreach (string path in new[] { "PaperCards/Card", "PaperCards/Card_Giant", "GravestoneCard/GravestoneCardAnim", "DiskCards/DiskCardAnim" })
                Resources.Register("Animation/Cards/" + path, new RuntimeAnimatorController(path.Substring(path.IndexOf('/') + 1)));
            // The permadeath windup lifts the card a little over its length.
            Resources.Register("Animation/Cards/DiskCards/diskcard_permadie", new AnimationClip("diskcard_permadie", 0.8333333f)
            {
                Sampler = (go, time) => go.transform.localPosition = new Vector3(0f, 0.3f * Mathf.Clamp01(time / 0.8333333f), 0f)
            });
            // The portrait's attack lunges forward and back; its hit recoils.
            Resources.Register("Animation/WizardBattle/basic_attack", new AnimationClip("basic_attack", 0.5f)
            {
                Sampler = (go, time) => go.transform.localPosition = new Vector3(0f, 0f, 0.2f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(time / 0.5f)))
            });
            Resources.Register("Animation/WizardBattle/basic_hit", new AnimationClip("basic_hit", 0.3333333f)
            {
                Sampler = (go, time) => go.transform.localPosition = new Vector3(0f, 0f, -0.1f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(time / 0.3333333f)))
            });
        }

        // Builders shared by the content files.
        internal static Texture2D Tex(string name) => new Texture2D(1, 1) { name = name };

        internal static Texture2D[] Textures(string prefix, int count)
        {
            Texture2D[] textures = new Texture2D[count];
            for (int i = 0; i < count; i++)
                textures[i] = Tex(prefix + "_" + (i + 1));
            return textures;
        }

        internal static GameObject Obj(string name, Transform parent = null, Vector3 position = default, bool active = true)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.SetActive(active);
            return go;
        }

        internal static T Obj<T>(string name, Transform parent = null, Vector3 position = default) where T : Component =>
            Obj(name, parent, position).AddComponent<T>();

        // A mesh renderer with its own blank material (materials: that many).
        internal static MeshRenderer Part(string name, Transform parent, Vector3 position = default, int materials = 1)
        {
            MeshRenderer renderer = Obj<MeshRenderer>(name, parent, position);
            renderer.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            Material[] array = new Material[materials];
            for (int i = 0; i < materials; i++)
                array[i] = new Material(Shader.Find("Standard")) { name = name + (i == 0 ? "" : "_" + i) };
            renderer.sharedMaterials = array;
            return renderer;
        }

        internal static ParticleSystem Particles(string name, Transform parent)
        {
            ParticleSystem particles = Obj<ParticleSystem>(name, parent);
            particles.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles")) { name = name };
            return particles;
        }

        internal static GameObject Prefab(string path, GameObject root)
        {
            Resources.Register(path, root);
            return root;
        }
    }
}
