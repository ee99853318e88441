// Stand-in for the outside plug-in: cost icons, the cost reading and cost sprites it draws on the game's displayers.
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
    using FullCardCost = InscryptionAPI.CardCosts.CardCostManager.FullCardCost;

    public static class CardCostRender
    {
        /// <summary>Where the cost icons are registered in Resources.</summary>
        public const string IconPath = "Art/Cards/Costs/";

        public enum CostDecal { Default, OversizedCostDecal }

        /// <summary>What a card pays, as shown.</summary>
        public sealed class DisplayCosts
        {
            public int BloodCost { get; set; }
            public int BonesCost { get; set; }
            public int EnergyCost { get; set; }
            public IReadOnlyList<GemType> GemsCost { get; set; }
            public IReadOnlyList<(FullCardCost Cost, int Amount)> CustomCosts { get; set; }
        }

        /// <summary>
        /// Registers the placeholder icons: blood_cost_1..13, bone_cost_1..15, energy_cost_1..6,
        /// mox_cost_o/g/b, Display_x_small and Display_0..9_small, each a transparent texture with
        /// one opaque rectangle (a count's rectangle grows with it) so crops and sizes can be read.
        /// </summary>
        internal static void RegisterCostIcons()
        {
            void Icon(string name, int width, int height, (int x, int y, int width, int height) shape, Color32 color)
            {
                var pixels = new Color32[width * height];
                for (int y = shape.y; y < shape.y + shape.height; y++)
                    for (int x = shape.x; x < shape.x + shape.width; x++)
                        pixels[y * width + x] = color;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point };
                texture.SetPixels32(pixels);
                texture.Apply();
                Resources.Register(IconPath + name, texture);
            }
            foreach (var (prefix, max, color) in new[] { ("blood_cost_", 13, new Color32(200, 0, 0, 255)), ("bone_cost_", 15, new Color32(230, 230, 210, 255)), ("energy_cost_", 6, new Color32(0, 120, 255, 255)) })
                for (int count = 1; count <= max; count++)
                    Icon(prefix + count, 64, 28, (2, 4, Math.Min(60, 12 + 3 * count), 20), color);
            Icon("mox_cost_o", 20, 20, (2, 2, 16, 16), new Color32(255, 128, 0, 255));
            Icon("mox_cost_g", 20, 20, (2, 2, 16, 16), new Color32(0, 200, 0, 255));
            Icon("mox_cost_b", 20, 20, (2, 2, 16, 16), new Color32(0, 0, 255, 255));
            Icon("Display_x_small", 10, 10, (2, 1, 6, 8), new Color32(255, 255, 255, 255));
            for (byte digit = 0; digit <= 9; digit++)
                Icon("Display_" + digit + "_small", 10, 14, (2, 1, 6, 12), new Color32((byte)(100 + 10 * digit), 100, 100, 255));
        }

        public static Texture2D GetTextureByName(string name) => Resources.Load<Texture2D>(IconPath + name);

        /// <summary>A live card pays its own costs; a preview (no playable card) the info's.</summary>
        public static DisplayCosts GetDisplayCosts(CardInfo info, PlayableCard playableCard)
        {
            bool live = playableCard != null;
            return new DisplayCosts
            {
                BloodCost = live ? playableCard.BloodCost() : info.BloodCost,
                BonesCost = live ? playableCard.BonesCost() : info.BonesCost,
                EnergyCost = live ? playableCard.EnergyCost : info.EnergyCost,
                GemsCost = (live ? playableCard.GemsCost() : new List<GemType>(info.GemsCost)).AsReadOnly(),
                CustomCosts = info.GetCustomCosts().Select(cost => (cost, live ? playableCard.GetCustomCost(cost) : info.GetCustomCost(cost))).ToList().AsReadOnly(),
            };
        }

        /// <summary>
        /// One row per cost (gems side by side, energy, bones, blood, custom), each row height
        /// pixels tall, right-aligned on a 64-pixel-wide sprite (128 for the oversized decal).
        /// Null when the card pays nothing.
        /// </summary>
        public static Sprite FinalCostSprite(CardInfo info, PlayableCard playableCard, CostDecal decal, int height)
        {
            DisplayCosts costs = GetDisplayCosts(info, playableCard);
            var rows = new List<Texture2D[]>();
            var gems = costs.GemsCost.Select(gem => GetTextureByName("mox_cost_" + (gem == GemType.Orange ? "o" : gem == GemType.Green ? "g" : "b"))).ToArray();
            if (gems.Length > 0) rows.Add(gems);
            foreach (var (prefix, count, max) in new[] { ("energy_cost_", costs.EnergyCost, 6), ("bone_cost_", costs.BonesCost, 15), ("blood_cost_", costs.BloodCost, 13) })
                if (count > 0) rows.Add(new[] { GetTextureByName(prefix + Math.Min(count, max)) });
            foreach (var (cost, amount) in costs.CustomCosts)
                rows.Add(new[] { cost.CostTexture(amount, info, playableCard) });
            rows.RemoveAll(row => row.All(icon => icon == null));
            if (rows.Count == 0) return null;

            int width = decal == CostDecal.OversizedCostDecal ? 128 : 64;
            var pixels = new Color32[width * height * rows.Count];
            for (int row = 0; row < rows.Count; row++)
            {
                Texture2D[] icons = rows[row].Where(icon => icon != null).ToArray();
                int cell = width / icons.Length;
                for (int index = 0; index < icons.Length; index++)
                    Draw(icons[index], pixels, width, width - cell * (icons.Length - index), height * (rows.Count - 1 - row), cell, height);
            }
            var texture = new Texture2D(width, height * rows.Count, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, width, height * rows.Count), new Vector2(1f, 1f), 100f);
        }

        /// <summary>Nearest-neighbour copy of a readable icon into a cell; unreadable icons leave it empty.</summary>
        private static void Draw(Texture2D icon, Color32[] pixels, int stride, int left, int bottom, int width, int height)
        {
            if (!icon.isReadable) return;
            Color32[] source = icon.GetPixels32();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[(bottom + y) * stride + left + x] = source[y * icon.height / height * icon.width + x * icon.width / width];
        }

        /// <summary>Postfix on CardDisplayer.DisplayInfo: a card drawn on a canvas (the card shown, else the displayer's own card) gets the full cost sprite.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFullCostSprite(CardDisplayer __instance, CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            Card card = playableCard != null ? playableCard : __instance.GetComponentInParent<Card>();
            if (__instance.costRenderer == null || card == null || !(card.StatsLayer is CanvasRenderStatsLayer))
                return;
            __instance.costRenderer.sprite = renderInfo.hiddenCost ? null : FinalCostSprite(renderInfo.baseInfo, playableCard, CostDecal.Default, 28);
        }
    }

    public static class Part1CostEmissionMaskRender
    {
        private const string MaskName = "CostEmissionMask";

        /// <summary>Postfix on CardDisplayer3D.Awake: a Part 1 displayer gets a mask beside its cost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddCostEmissionMaskOnAwake(CardDisplayer3D __instance)
        {
            if (!SaveManager.SaveFile.IsPart1 || __instance.costRenderer.transform.Find(MaskName) != null)
                return;
            var mask = new GameObject(MaskName) { layer = __instance.emissivePortraitRenderer.gameObject.layer };
            mask.transform.SetParent(__instance.costRenderer.transform, false);
            mask.AddComponent<SpriteRenderer>().enabled = false;
        }

        /// <summary>Postfix on CardDisplayer3D.DisplayInfo: the mask shows the cost sprite while the portrait glows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCostEmissionMask(CardDisplayer3D __instance)
        {
            Transform mask = __instance.costRenderer.transform.Find(MaskName);
            if (!SaveManager.SaveFile.IsPart1 || mask == null)
                return;
            var renderer = mask.GetComponent<SpriteRenderer>();
            renderer.sprite = __instance.costRenderer.sprite;
            renderer.enabled = __instance.emissivePortraitRenderer.enabled && renderer.sprite != null;
        }
    }
}
