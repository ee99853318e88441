// Stand-in for the game (Assembly-CSharp): the card displayers that the render cameras draw.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DiskCardGame
{
    public partial class CardDisplayer
    {
        public CardInfo info;
        public TextMeshPro nameText;
        public Renderer nameGraphicRenderer;
        public SpriteRenderer portraitRenderer;
        public SpriteRenderer costRenderer;
        // Cost art: costTextures[n - 1] for n blood, boneCostTextures[n - 1] for n bones,
        // gemCostTextures by GemType.
        public Texture2D[] costTextures;
        public Texture2D[] boneCostTextures;
        public Texture2D[] gemCostTextures;

        // Portrait art by card name; its glow art beside it with an "_emission" suffix.
        public const string PortraitsPath = "Art/Cards/Portraits/";

        private static readonly Dictionary<Texture2D, Sprite> costSprites = new Dictionary<Texture2D, Sprite>();

        // One SetCostSprite call: the outside plug-in's cost patch rewrites it.
        public virtual void DisplayInfo(CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            info = renderInfo.baseInfo;
            if (nameText != null)
                nameText.text = info.name;
            if (portraitRenderer != null)
                portraitRenderer.sprite = renderInfo.hidePortrait ? null : Resources.Load<Sprite>(PortraitsPath + info.name);
            if (renderInfo.hiddenCost)
            {
                if (costRenderer != null)
                    costRenderer.sprite = null;
            }
            else
            {
                SetCostSprite();
            }
        }

        // Shows the info's blood, else bones, else first gem cost.
        public void SetCostSprite()
        {
            if (costRenderer == null)
                return;
            Texture2D texture = null;
            if (info.BloodCost > 0)
                texture = CostTexture(costTextures, info.BloodCost - 1);
            else if (info.BonesCost > 0)
                texture = CostTexture(boneCostTextures, info.BonesCost - 1);
            else if (info.GemsCost.Count > 0)
                texture = CostTexture(gemCostTextures, (int)info.GemsCost[0]);
            costRenderer.sprite = texture != null ? CostSprite(texture) : null;
        }

        private static Texture2D CostTexture(Texture2D[] textures, int index) =>
            textures != null && textures.Length > 0 ? textures[Mathf.Min(index, textures.Length - 1)] : null;

        private static Sprite CostSprite(Texture2D texture)
        {
            if (!costSprites.TryGetValue(texture, out Sprite sprite) || sprite == null)
            {
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                costSprites[texture] = sprite;
            }
            return sprite;
        }
    }

    public partial class CardDisplayer3D
    {
        public Renderer baseRenderer;
        public SpriteRenderer emissivePortraitRenderer;

        private Texture defaultBaseTexture;

        public Renderer BaseRenderer => baseRenderer;

        public CardStatIcons StatIcons => GetComponentInChildren<CardStatIcons>(true);

        private void Awake()
        {
            if (baseRenderer != null)
                defaultBaseTexture = baseRenderer.material.mainTexture;
        }

        public override void DisplayInfo(CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            base.DisplayInfo(renderInfo, playableCard);
            if (baseRenderer != null)
                baseRenderer.material.mainTexture = renderInfo.baseTextureOverride != null ? renderInfo.baseTextureOverride : defaultBaseTexture;
            if (emissivePortraitRenderer != null)
            {
                emissivePortraitRenderer.sprite = GetEmissivePortrait(portraitRenderer != null ? portraitRenderer.sprite : null);
                emissivePortraitRenderer.enabled = emissivePortraitRenderer.sprite != null;
            }
            CardAbilityIcons icons = GetComponentInChildren<CardAbilityIcons>(true);
            if (icons != null)
                icons.OffsetDefaultIconsPosition(renderInfo.defaultAbilitiesOffset);
            DisplayAbilityIcons(renderInfo, playableCard);
            UpdateCardDisplayer();
        }

        public void DisplayAbilityIcons(CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            CardAbilityIcons icons = GetComponentInChildren<CardAbilityIcons>(true);
            if (icons != null)
                icons.UpdateAbilityIcons(renderInfo.baseInfo, renderInfo.temporaryMods, playableCard);
        }

        // The glow art beside a portrait, by the portrait's name. A missing portrait throws.
        public Sprite GetEmissivePortrait(Sprite mainPortrait) =>
            Resources.Load<Sprite>(PortraitsPath + mainPortrait.name + "_emission");

        // The refresh after each display (the outside plug-in hooks it); the stand-in's parts
        // need none of their own.
        public void UpdateCardDisplayer() { }
    }

    public partial class DiskScreenCardDisplayer
    {
        // The disk's screen shows what any 3D displayer shows.
        public override void DisplayInfo(CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            base.DisplayInfo(renderInfo, playableCard);
        }
    }

    public partial class GravestoneCardDisplayer
    {
        public TextMeshPro costText;
        public TextMeshPro costShadow;

        // A gravestone carves its bone cost as text, with a shadow copy.
        public override void DisplayInfo(CardRenderInfo renderInfo, PlayableCard playableCard)
        {
            base.DisplayInfo(renderInfo, playableCard);
            int bones = renderInfo.baseInfo.BonesCost;
            string cost = renderInfo.hiddenCost || bones <= 0 ? string.Empty : bones.ToString();
            if (costText != null)
                costText.text = cost;
            if (costShadow != null)
                costShadow.text = cost;
        }
    }
}
