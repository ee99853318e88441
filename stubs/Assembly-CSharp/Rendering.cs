// Stand-in for the game (Assembly-CSharp): card render info and the render camera that snapshots
// a card's face for its stats layer, queued or live.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    // What a card's face shows. Stats layers get shallow copies of it (the plug-in clones it).
    public class CardRenderInfo
    {
        public CardInfo baseInfo;
        public List<CardModificationInfo> temporaryMods = new List<CardModificationInfo>();
        public bool hiddenCost;
        public bool hidePortrait;
        public GameObject prefabPortrait;
        public Texture baseTextureOverride;
        public Vector2 defaultAbilitiesOffset;
    }

    // Shows a render info on its card displayer, which its child cameras draw into the snapshot
    // textures, and hands copies of those to the stats layer that asked. Queued renders run one a
    // frame; live renders get a camera of their own that keeps drawing until stopped.
    public partial class CardRenderCamera
    {
        private const float LiveCameraSpacing = 10f;
        private const int MaxLiveCameras = 8;

        public CardDisplayer cardDisplayer;
        public RenderTexture snapshotRenderTexture;
        public RenderTexture snapshotEmissionRenderTexture;
        public int totalLiveCamerasCreated;

        private List<RenderRequest> renderQueue = new List<RenderRequest>();
        private Dictionary<RenderStatsLayer, LiveRender> liveRenders = new Dictionary<RenderStatsLayer, LiveRender>();

        private sealed class RenderRequest
        {
            public CardRenderInfo info;
            public RenderStatsLayer layer;
            public PlayableCard playableCard;
        }

        private sealed class LiveRender
        {
            public Camera camera;
            public CardDisplayer displayer;
        }

        // A camera instantiated from a prefab starts with a queue and live renders of its own.
        private void Awake()
        {
            renderQueue = new List<RenderRequest>();
            liveRenders = new Dictionary<RenderStatsLayer, LiveRender>();
        }

        public override void ManagedUpdate() => UpdateCamera();

        // Starts the oldest queued render; its snapshot is taken next frame.
        public void UpdateCamera()
        {
            if (renderQueue.Count == 0)
                return;
            RenderRequest request = renderQueue[0];
            renderQueue.RemoveAt(0);
            StartCoroutine(UpdateTextureWhenReady(request.info, request.layer, request.playableCard));
        }

        // A newer request for a layer replaces the one still waiting.
        public void QueueStatsLayerForRender(CardRenderInfo info, RenderStatsLayer layer, PlayableCard playableCard = null)
        {
            renderQueue.RemoveAll(request => request.layer == layer);
            renderQueue.Add(new RenderRequest { info = info, layer = layer, playableCard = playableCard });
        }

        // One main and one emission assignment: the plug-in's transpiler replaces each call.
        public IEnumerator UpdateTextureWhenReady(CardRenderInfo info, RenderStatsLayer layer, PlayableCard playableCard)
        {
            cardDisplayer.DisplayInfo(info, playableCard);
            // The cameras draw the displayer at the end of this frame.
            yield return null;
            Texture2D texture = Snapshot(snapshotRenderTexture, "main");
            Texture2D emissionTexture = Snapshot(snapshotEmissionRenderTexture, "emission");
            SetRenderLayerMainTexture(layer, texture);
            SetRenderLayerEmissionTexture(layer, emissionTexture);
        }

        // The copy's name says which camera made it.
        private Texture2D Snapshot(RenderTexture source, string kind)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = source;
            Texture2D texture = new Texture2D(source.width, source.height) { name = $"{name} {kind} snapshot" };
            texture.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            return texture;
        }

        public void SetRenderLayerMainTexture(RenderStatsLayer layer, Texture texture)
        {
            if (ValidTextureAssignment(layer, texture))
                layer.AssignCopiedRenderTexture(texture, false);
        }

        public void SetRenderLayerEmissionTexture(RenderStatsLayer layer, Texture texture)
        {
            if (ValidTextureAssignment(layer, texture))
                layer.AssignCopiedRenderTexture(texture, true);
        }

        // A layer destroyed while its render waited gets nothing; the copy is destroyed.
        public bool ValidTextureAssignment(RenderStatsLayer layer, Texture tex)
        {
            if (layer != null)
                return true;
            Destroy(tex);
            return false;
        }

        // Draws the info on the layer's own live camera, which its renderer shows directly.
        public void LiveRenderCard(CardRenderInfo info, RenderStatsLayer layer, PlayableCard playableCard = null)
        {
            Camera camera = GetLiveRenderCamera(layer);
            if (camera == null && TryCreateCameraForLiveRender(layer))
                camera = GetLiveRenderCamera(layer);
            if (camera == null)
                return;
            liveRenders[layer].displayer.DisplayInfo(info, playableCard);
            if (layer.Renderer != null)
                layer.Renderer.material.mainTexture = camera.targetTexture;
        }

        public Camera GetLiveRenderCamera(RenderStatsLayer layer)
        {
            return layer != null && liveRenders.TryGetValue(layer, out LiveRender live) ? live.camera : null;
        }

        // Each live camera gets its own copy of the displayer, placed apart from every other
        // live camera this camera has made.
        public bool TryCreateCameraForLiveRender(RenderStatsLayer layer)
        {
            if (layer == null || liveRenders.ContainsKey(layer) || liveRenders.Count >= MaxLiveCameras)
                return false;
            GameObject root = new GameObject($"{name} live camera {totalLiveCamerasCreated}");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.right * LiveCameraSpacing * (totalLiveCamerasCreated + 1);
            CardDisplayer displayer = Instantiate(cardDisplayer, root.transform);
            Camera camera = root.AddComponent<Camera>();
            camera.targetTexture = new RenderTexture(snapshotRenderTexture) { name = root.name };
            liveRenders.Add(layer, new LiveRender { camera = camera, displayer = displayer });
            totalLiveCamerasCreated++;
            return true;
        }

        public void StopLiveRenderCard(RenderStatsLayer layer)
        {
            if (layer == null || !liveRenders.TryGetValue(layer, out LiveRender live))
                return;
            liveRenders.Remove(layer);
            if (live.camera != null)
            {
                RenderTexture texture = live.camera.targetTexture;
                live.camera.targetTexture = null;
                if (texture != null)
                {
                    texture.Release();
                    Destroy(texture);
                }
                Destroy(live.camera.gameObject);
            }
        }
    }
}
