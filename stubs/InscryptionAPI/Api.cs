// Stand-in for the outside plug-in (its API half): card cost extensions and the custom cost registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DiskCardGame;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InscryptionAPI.CardCosts
{
    public static class CardCostManager
    {
        /// <summary>A registered custom cost: its name and how its icon is drawn for an amount.</summary>
        public class FullCardCost
        {
            public string CostName;
            public Func<int, CardInfo, PlayableCard, Texture2D> GetTexture;

            public Texture2D CostTexture(int amount, CardInfo info, PlayableCard card) => GetTexture?.Invoke(amount, info, card);
        }

        public static List<FullCardCost> AllCustomCosts { get; } = new List<FullCardCost>();

        /// <summary>Registers (or replaces) the custom cost of that name.</summary>
        public static FullCardCost Register(string costName, Func<int, CardInfo, PlayableCard, Texture2D> texture)
        {
            AllCustomCosts.RemoveAll(cost => cost.CostName == costName);
            var cost = new FullCardCost { CostName = costName, GetTexture = texture };
            AllCustomCosts.Add(cost);
            return cost;
        }
    }

    /// <summary>A custom cost carried by a live card: one component per cost the card pays.</summary>
    public class CustomCardCost : MonoBehaviour
    {
        public string CostName { get; set; }
    }
}

namespace InscryptionAPI.Card
{
    using DiskCardGame;
    using InscryptionAPI.CardCosts;
    using FullCardCost = InscryptionAPI.CardCosts.CardCostManager.FullCardCost;

    public static class CardExtensions
    {
        private static readonly ConditionalWeakTable<CardInfo, Dictionary<string, int>> customCosts = new ConditionalWeakTable<CardInfo, Dictionary<string, int>>();

        public static int BloodCost(this PlayableCard card) => card.Info.BloodCost;

        public static int BonesCost(this PlayableCard card) => card.Info.BonesCost;

        public static List<GemType> GemsCost(this PlayableCard card) => new List<GemType>(card.Info.GemsCost);

        public static List<CustomCardCost> GetCustomCardCosts(this Card card) => card.GetComponents<CustomCardCost>().Where(cost => cost != null).ToList();

        public static List<FullCardCost> GetCustomCosts(this CardInfo info) => CardCostManager.AllCustomCosts.Where(cost => info.GetCustomCost(cost) > 0).ToList();

        public static int GetCustomCost(this PlayableCard card, FullCardCost cost) => card.Info.GetCustomCost(cost);

        public static int GetCustomCost(this CardInfo info, FullCardCost cost) =>
            info != null && cost != null && customCosts.TryGetValue(info, out var amounts) && amounts.TryGetValue(cost.CostName, out int amount) ? amount : 0;

        public static CardInfo SetCustomCost(this CardInfo info, string costName, int amount)
        {
            customCosts.GetOrCreateValue(info)[costName] = amount;
            return info;
        }

        /// <summary>Postfix on PlayableCard.SetInfo: one CustomCardCost component per custom cost the info pays.</summary>
        internal static void AddCustomCostComponents(PlayableCard __instance)
        {
            var paid = __instance.Info == null ? new List<FullCardCost>() : __instance.Info.GetCustomCosts();
            var present = __instance.GetComponents<CustomCardCost>().Where(cost => cost != null).ToList();
            foreach (CustomCardCost stale in present.Where(cost => !paid.Any(full => full.CostName == cost.CostName)))
                Object.DestroyImmediate(stale);
            foreach (FullCardCost missing in paid.Where(full => !present.Any(cost => cost != null && cost.CostName == full.CostName)))
                __instance.gameObject.AddComponent<CustomCardCost>().CostName = missing.CostName;
        }
    }
}
