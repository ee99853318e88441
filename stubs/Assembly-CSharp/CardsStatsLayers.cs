// Stand-in for the game (Assembly-CSharp): the stats layers that draw a card's face on its model
// (paper, live, canvas, disk and gravestone), with plain behaviour for the plug-in's patches.
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    public abstract partial class RenderStatsLayer
    {
        private Texture copiedMainTexture;
        private Texture copiedEmissionTexture;

        // The renderer the layer draws on: the one on its own object.
        public Renderer Renderer => GetComponent<Renderer>();

        public PlayableCard PlayableCard => GetComponentInParent<PlayableCard>();

        // Asks the scene's render camera for a snapshot of the info.
        public virtual void RenderCard(CardRenderInfo info)
        {
            CardRenderCamera camera = Singleton<CardRenderCamera>.Instance;
            if (camera != null)
            {
                camera.QueueStatsLayerForRender(info, this, PlayableCard);
            }
        }

        // Takes ownership of a snapshot copy; the one it replaces is destroyed.
        public void AssignCopiedRenderTexture(Texture tex, bool emission)
        {
            Texture previous = emission ? copiedEmissionTexture : copiedMainTexture;
            if (previous != null && previous != tex)
            {
                Destroy(previous);
            }
            if (emission)
            {
                copiedEmissionTexture = tex;
                Renderer.material.SetTexture("_EmissionMap", tex);
            }
            else
            {
                copiedMainTexture = tex;
                Renderer.material.mainTexture = tex;
            }
        }
    }

    public partial class PaperRenderStatsLayer
    {
        public Renderer bendableCardRenderer;
        public bool bendable;

        public void SetBendable(bool bendable)
        {
            this.bendable = bendable;
        }
    }

    // Draws through a live camera of its own, for cards whose portrait moves.
    public partial class RenderLiveStatsLayer
    {
        public bool giant;

        public bool Giant => giant;

        public bool PreserveMaterialOnDestroy { get; set; }

        public override void RenderCard(CardRenderInfo info)
        {
            CardRenderCamera camera = Singleton<CardRenderCamera>.Instance;
            if (camera != null)
            {
                camera.LiveRenderCard(info, this, PlayableCard);
            }
        }

        // The live camera goes with the layer, and the live image with it unless kept.
        private void OnDestroy()
        {
            CardRenderCamera camera = Singleton<CardRenderCamera>.Instance;
            if (camera != null)
            {
                camera.StopLiveRenderCard(this);
            }
            Renderer renderer = Renderer;
            if (!PreserveMaterialOnDestroy && renderer != null)
            {
                renderer.material.mainTexture = null;
            }
        }
    }

    public partial class CanvasRenderStatsLayer
    {
        public override void RenderCard(CardRenderInfo info)
        {
            base.RenderCard(info);
        }
    }

    public partial class GravestoneRenderStatsLayer
    {
        public override void RenderCard(CardRenderInfo info)
        {
            base.RenderCard(info);
        }
    }

    public partial class DiskRenderStatsLayer
    {
        public GameObject conduitParent;
        public Transform energyCells;
        public List<GameObject> gemSquares = new List<GameObject>();
        public List<Renderer> gemRenderers = new List<Renderer>();
        public MaterialPropertyBlock gemsPropertyBlock = new MaterialPropertyBlock();

        // During a card battle the stat screen's gem squares glow white for the gems the player
        // owns, black otherwise (one renderer per GemType, in its order).
        public override void ManagedUpdate()
        {
            if (gemSquares.Count == 0 || !gemSquares[0].activeInHierarchy || !GameFlowManager.IsCardBattle)
            {
                return;
            }
            for (int i = 0; i < gemRenderers.Count; i++)
            {
                gemRenderers[i].GetPropertyBlock(gemsPropertyBlock);
                gemsPropertyBlock.SetColor("_EmissionColor", ResourcesManager.Instance.HasGem((GemType)i) ? Color.white : Color.black);
                gemRenderers[i].SetPropertyBlock(gemsPropertyBlock);
            }
        }

        // The disk's own 3D parts follow the info: the conduit shows for a conduit card. Its energy
        // lights show the cost, so the screen's info hides it.
        public override void RenderCard(CardRenderInfo info)
        {
            info.hiddenCost = true;
            base.RenderCard(info);
            if (conduitParent != null && info.baseInfo != null)
            {
                conduitParent.SetActive(info.baseInfo.HasConduitAbility() ||
                    info.temporaryMods.Exists(mod => mod.HasConduitAbility()));
            }
        }
    }

    // The conduit icon on a disk card points at the card it belongs to.
    public class DiskCardConduitIcon : MonoBehaviour
    {
        public PlayableCard card;
    }
}
