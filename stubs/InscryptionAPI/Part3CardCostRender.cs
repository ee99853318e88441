// Stand-in for the outside plug-in: its legacy Part 3 (disk) cost renderer, cost containers and gem costs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace InscryptionCommunityPatch.Card
{
    using DiskCardGame;
    using InscryptionAPI.Card;
    using UnityEngine;
    using Card = DiskCardGame.Card;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Draws a disk card's costs: energy alone in the native energy lights; otherwise one cost
    /// container per cost (under the upper gem container, each with a TextureDisplayer), gems
    /// cloned from the card's own gem pieces into theirs. Pieces are found by path from the card.
    /// </summary>
    public static class Part3CardCostRender
    {
        private const string EnergyLights = "Anim/CardBase/Top/EnergyCostLights";

        public sealed class CustomCostRenderInfo
        {
            public CustomCostRenderInfo(string costId) => CostId = costId;

            public string CostId { get; }
            public GameObject CostContainer { get; set; }
            public Texture2D Texture { get; set; }
        }

        /// <summary>Raised with each card's cost list before it is drawn, so other plug-ins can add theirs.</summary>
        public static event Action<CardInfo, List<CustomCostRenderInfo>> UpdateCardCost;

        private static readonly ConditionalWeakTable<RenderStatsLayer, Card> CardRenderReverseLookup = new ConditionalWeakTable<RenderStatsLayer, Card>();
        private static readonly ConditionalWeakTable<RenderStatsLayer, List<GameObject>> costContainers = new ConditionalWeakTable<RenderStatsLayer, List<GameObject>>();
        private static readonly ConditionalWeakTable<RenderStatsLayer, List<Tuple<GemType, int, Renderer>>> gemCosts = new ConditionalWeakTable<RenderStatsLayer, List<Tuple<GemType, int, Renderer>>>();
        private static readonly ConditionalWeakTable<Texture2D, Sprite> sprites = new ConditionalWeakTable<Texture2D, Sprite>();
        private static readonly MaterialPropertyBlock gemBlock = new MaterialPropertyBlock();

        public static GameObject GetPiece(Card card, string key)
        {
            Transform piece = card.transform.Find(key);
            return piece != null ? piece.gameObject : null;
        }

        public static Card GetCard(RenderStatsLayer layer) => CardRenderReverseLookup.TryGetValue(layer, out Card card) ? card : null;

        public static List<GameObject> GetCostContainers(RenderStatsLayer layer) => costContainers.GetOrCreateValue(layer);

        public static List<GameObject> GetCostContainers(Card card, int count)
        {
            List<GameObject> containers = GetCostContainers(card.StatsLayer);
            containers.RemoveAll(container => container == null);
            while (containers.Count < count)
                containers.Add(GenerateSingleAdditionalCostContainer(card, containers.Count));
            return containers;
        }

        public static GameObject GenerateSingleAdditionalCostContainer(Card card, int index)
        {
            GameObject gems = GetPiece(card, "Anim/CardBase/Top/Gems");
            var container = new GameObject("CostContainer_" + index) { layer = gems.layer };
            container.transform.SetParent(gems.transform, false);
            container.transform.localPosition = new Vector3(0f, -0.35f * index, -0.01f);
            var display = new GameObject("TextureDisplayer") { layer = gems.layer };
            display.transform.SetParent(container.transform, false);
            display.AddComponent<SpriteRenderer>();
            return container;
        }

        /// <summary>Shows the blue gem piece only while a gemified card shows its blue gem.</summary>
        public static void ResetBlueGemifyGem(Card card, bool gemified, bool showBlue) =>
            GetPiece(card, "Anim/CardBase/Top/Gems/Gem_Blue").SetActive(gemified && showBlue);

        public static List<Tuple<GemType, int, Renderer>> GetGemCostContainer(RenderStatsLayer layer) => gemCosts.GetOrCreateValue(layer);

        /// <summary>True when the shown gems are exactly the card's gem costs, each still alive.</summary>
        public static bool ValidateContainer(List<Tuple<GemType, int, Renderer>> container, Card card)
        {
            List<GemType> gems = CardGems(card);
            return container.Count == gems.Count && container.All(gem => gem != null && gem.Item3 != null && gem.Item2 <= gems.Count(type => type == gem.Item1));
        }

        /// <summary>
        /// The card's gems (of gemType, or all) cloned into the container, Gem_Cost_1… from left
        /// to right; the gems already shown are kept unless force (or verify finds them stale).
        /// </summary>
        public static List<Tuple<GemType, int, Renderer>> GetGemCostContainer(Card card, bool force, GameObject container, bool verify, GemType? gemType, float stretchFactor)
        {
            List<Tuple<GemType, int, Renderer>> shown = GetGemCostContainer(card.StatsLayer);
            if (!force && (verify ? ValidateContainer(shown, card) : shown.Exists(gem => gemType == null || gem.Item1 == gemType)))
                return shown;
            foreach (var stale in shown.Where(gem => gemType == null || gem.Item1 == gemType).ToList())
            {
                shown.Remove(stale);
                if (stale.Item3 != null)
                    Object.Destroy(stale.Item3.gameObject);
            }
            List<GemType> gems = CardGems(card).Where(gem => gemType == null || gem == gemType).ToList();
            float spacing = gems.Count <= 3 ? 0.3f : 0.6f * stretchFactor / (gems.Count - 1);
            for (int index = 0; index < gems.Count; index++)
            {
                string path = gems[index] == GemType.Blue ? "Anim/CardBase/Top/Gems/Gem_Blue" : gems[index] == GemType.Green ? "Anim/CardBase/Bottom/Gems/Gem_Green" : "Anim/CardBase/Bottom/Gems/Gem_Orange";
                GameObject source = GetPiece(card, path);
                if (source == null)
                    continue;
                GameObject clone = Object.Instantiate(source, container.transform);
                clone.name = "Gem_Cost_" + (index + 1);
                clone.transform.localPosition = new Vector3(-0.3f * stretchFactor + spacing * index, 0f, 0f);
                shown.Add(new Tuple<GemType, int, Renderer>(gems[index], gems.Take(index + 1).Count(gem => gem == gems[index]), clone.GetComponent<Renderer>()));
            }
            return shown;
        }

        /// <summary>Gem costs glow white when the card's side owns that gem, black otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateGemsCost(DiskRenderStatsLayer layer)
        {
            Card card = GetCard(layer);
            if (card == null)
                return;
            bool opponent = card is PlayableCard playable && playable.OpponentCard;
            foreach (var gem in GetGemCostContainer(layer))
            {
                bool owned = opponent ? Part3StatIcons.OpponentHasGem(gem.Item1) : ResourcesManager.Instance != null && ResourcesManager.Instance.HasGem(gem.Item1);
                gem.Item3.GetPropertyBlock(gemBlock);
                gemBlock.SetColor("_EmissionColor", owned ? Color.white : Color.black);
                gem.Item3.SetPropertyBlock(gemBlock);
            }
        }

        /// <summary>
        /// The cost list is energy (as "Energy"), then gems (as "Gems"), then what UpdateCardCost
        /// adds; "Gem_Orange", "Gem_Green" and "Gem_Blue" entries show that colour only. Energy
        /// alone (or nothing) lights the native energy cells; any other list gets containers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisplayAlternateCostSingle(Card card)
        {
            CardRenderReverseLookup.Remove(card.StatsLayer);
            CardRenderReverseLookup.Add(card.StatsLayer, card);
            var costs = new List<CustomCostRenderInfo>();
            int energy = card is PlayableCard playable ? playable.EnergyCost : card.Info.EnergyCost;
            if (energy > 0)
                costs.Add(new CustomCostRenderInfo("Energy") { Texture = CardCostRender.GetTextureByName("energy_cost_" + Math.Min(energy, 6)) });
            List<GemType> gems = CardGems(card);
            if (gems.Count > 0)
                costs.Add(new CustomCostRenderInfo("Gems"));
            UpdateCardCost?.Invoke(card.Info, costs);
            if (costs.Count == 0 || costs.Count == 1 && costs[0].CostId == "Energy")
            {
                GetPiece(card, EnergyLights).SetActive(true);
                foreach (GameObject unused in GetCostContainers(card.StatsLayer))
                    if (unused != null)
                        unused.SetActive(false);
                return;
            }
            List<GameObject> containers = GetCostContainers(card, costs.Count);
            GetPiece(card, EnergyLights).SetActive(false);
            for (int index = 0; index < containers.Count; index++)
            {
                containers[index].SetActive(index < costs.Count);
                if (index < costs.Count)
                {
                    costs[index].CostContainer = containers[index];
                    ShowTexture(containers[index], costs[index].Texture);
                }
            }
            // Four gem lookups: all gems, then each colour an entry asks for.
            if (costs.Exists(cost => cost.CostId == "Gems"))
            {
                CustomCostRenderInfo all = costs.First(cost => cost.CostId == "Gems");
                all.CostContainer.SetActive(true);
                foreach (var gem in GetGemCostContainer(card, false, all.CostContainer, true, null, Mathf.Max(1f, gems.Count / 4f)))
                    gem.Item3.enabled = true;
            }
            if (costs.Exists(cost => cost.CostId == "Gem_Orange"))
            {
                CustomCostRenderInfo orange = costs.First(cost => cost.CostId == "Gem_Orange");
                orange.CostContainer.SetActive(true);
                foreach (var gem in GetGemCostContainer(card, false, orange.CostContainer, false, GemType.Orange, 1f))
                    gem.Item3.enabled = true;
            }
            if (costs.Exists(cost => cost.CostId == "Gem_Green"))
            {
                CustomCostRenderInfo green = costs.First(cost => cost.CostId == "Gem_Green");
                green.CostContainer.SetActive(true);
                foreach (var gem in GetGemCostContainer(card, false, green.CostContainer, false, GemType.Green, 1f))
                    gem.Item3.enabled = true;
            }
            if (costs.Exists(cost => cost.CostId == "Gem_Blue"))
            {
                CustomCostRenderInfo blue = costs.First(cost => cost.CostId == "Gem_Blue");
                blue.CostContainer.SetActive(true);
                foreach (var gem in GetGemCostContainer(card, false, blue.CostContainer, false, GemType.Blue, 1f))
                    gem.Item3.enabled = true;
            }
            if (gems.Count == 0)
            {
                // No gem costs left: the gems shown before go away.
                List<Tuple<GemType, int, Renderer>> unusedGems = GetGemCostContainer(card.StatsLayer);
                foreach (var gem in unusedGems)
                    if (gem.Item3 != null)
                        Object.Destroy(gem.Item3.gameObject);
                unusedGems.Clear();
            }
        }

        /// <summary>Postfix on Card.RenderCard: a card drawn on a disk gets its costs drawn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RenderDiskCosts(Card __instance)
        {
            if (!(__instance.StatsLayer is DiskRenderStatsLayer layer))
                return;
            DisplayAlternateCostSingle(__instance);
            UpdateGemsCost(layer);
        }

        private static List<GemType> CardGems(Card card) => card is PlayableCard playable ? playable.GemsCost() : new List<GemType>(card.Info.GemsCost);

        private static void ShowTexture(GameObject container, Texture2D texture)
        {
            Transform display = container.transform.Find("TextureDisplayer");
            if (display == null)
                return;
            display.GetComponent<SpriteRenderer>().sprite = texture == null ? null : sprites.GetValue(texture, icon => Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f));
        }
    }
}
