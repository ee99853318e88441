// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 }
public enum RenderTextureFormat { ARGB32, Default }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }

/// <summary>Shaders are names only.</summary>
public sealed partial class Shader : Object
{
    public static Shader Find(string name) => new() { name = name };
}

/// <summary>Named values shared by Material and MaterialPropertyBlock.</summary>
public abstract partial class PropertyValues : Object
{
    internal Dictionary<string, object> m_props = new();
    T Get<T>(string n) => m_props.TryGetValue(n, out var v) && v is T t ? t : default;
    public bool HasProperty(string name) => m_props.ContainsKey(name);
    public void SetColor(string name, Color value) => m_props[name] = value;
    public Color GetColor(string name) => Get<Color>(name);
    public void SetTexture(string name, Texture value) => m_props[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name);
    internal override void AfterClone() => m_props = new(m_props);
}

/// <summary>Keeps the values it is given; nothing is drawn. color is "_Color" (white until set), mainTexture "_MainTex".</summary>
public partial class Material : PropertyValues
{
    internal Renderer m_instanceOf;
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; name = source.name; m_props = new(source.m_props); }
    public Shader shader { get; set; }
    public Color color { get => HasProperty("_Color") ? GetColor("_Color") : Color.white; set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    internal override void AfterClone() { base.AfterClone(); m_instanceOf = null; }
}

/// <summary>Per-renderer values; keeps what is set.</summary>
public sealed partial class MaterialPropertyBlock : PropertyValues
{
    public bool isEmpty => m_props.Count == 0;
}

public partial class Mesh : Object { }

/// <summary>
/// Pixels are width * height Color32, rows from the bottom. A Texture2D keeps a readable copy
/// (Get/SetPixels32, ReadPixels) and a drawn copy (what Blit reads); Apply uploads the first into the second.
/// </summary>
public partial class Texture : Object
{
    internal int m_width, m_height;
    internal Color32[] m_gpu;
    public int width => m_width;
    public int height => m_height;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    internal Color32[] Gpu() { int n = Math.Max(0, m_width * m_height); if (m_gpu?.Length != n) m_gpu = new Color32[n]; return m_gpu; }
    internal override void AfterClone() => m_gpu = (Color32[])m_gpu?.Clone();
}

public partial class Texture2D : Texture
{
    Color32[] m_cpu;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        m_width = width; m_height = height;
        m_cpu = new Color32[Math.Max(0, width * height)];
        m_gpu = new Color32[m_cpu.Length];
    }
    public bool isReadable => m_cpu != null;
    Color32[] Cpu() => m_cpu ?? throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
    public Color32[] GetPixels32() => (Color32[])Cpu().Clone();
    public void SetPixels32(Color32[] colors)
    {
        var c = Cpu();
        if (colors == null || colors.Length < c.Length) throw new ArgumentException("Array size must be at least width*height");
        Array.Copy(colors, c, c.Length);
    }
    public void Apply() => Apply(true, false);
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
    {
        m_gpu = (Color32[])Cpu().Clone();
        if (makeNoLongerReadable) m_cpu = null;
    }
    /// <summary>Copies the source rect of RenderTexture.active into the readable pixels at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var rt = RenderTexture.active;
        if (rt == null) { Debug.LogError("ReadPixels called with no active RenderTexture."); return; }
        Color32[] s = rt.Gpu(), d = Cpu();
        for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
            {
                int x = (int)source.x + i, y = (int)source.y + j, X = destX + i, Y = destY + j;
                if (x >= 0 && y >= 0 && x < rt.m_width && y < rt.m_height && X >= 0 && Y >= 0 && X < m_width && Y < m_height) d[Y * m_width + X] = s[y * rt.m_width + x];
            }
    }
    internal override void AfterClone() { base.AfterClone(); m_cpu = (Color32[])m_cpu?.Clone(); }
}

public partial class RenderTexture : Texture
{
    static readonly List<RenderTexture> s_pool = new();
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { m_width = width; m_height = height; this.depth = depth; this.format = format; }
    /// <summary>Same size and settings as the given texture; its pixels are not copied.</summary>
    public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.m_width, textureToCopy.m_height, textureToCopy.depth, textureToCopy.format)
    {
        filterMode = textureToCopy.filterMode; wrapMode = textureToCopy.wrapMode;
    }
    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    /// <summary>What ReadPixels reads; Graphics.Blit sets it to its destination.</summary>
    public static RenderTexture active { get; set; }
    /// <summary>Drops the pixels; they come back blank when the texture is next used.</summary>
    public void Release() => m_gpu = null;
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
    {
        var rt = s_pool.Find(t => t != null && t.m_width == width && t.m_height == height && t.depth == depthBuffer && t.format == format);
        s_pool.Remove(rt);
        return rt ?? new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
    }
    public static void ReleaseTemporary(RenderTexture temp) { s_pool.RemoveAll(t => t == null); if (temp != null && !s_pool.Contains(temp)) s_pool.Add(temp); }
    internal override void OnAssetDestroy() { Release(); if (active == (object)this) active = null; }
}

public static partial class Graphics
{
    /// <summary>Copies source's drawn pixels into dest (nearest sample when sizes differ) and makes dest active.</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        if (dest == null) return;
        RenderTexture.active = dest;
        if (source == null || source.Gpu().Length == 0) return;
        Color32[] s = source.Gpu(), d = dest.Gpu();
        for (int y = 0; y < dest.m_height; y++)
            for (int x = 0; x < dest.m_width; x++)
                d[y * dest.m_width + x] = s[y * source.m_height / dest.m_height * source.m_width + x * source.m_width / dest.m_width];
    }
}

/// <summary>Create keeps the texture, rect, pivot (given normalized; read back in pixels, as in Unity) and pixelsPerUnit.</summary>
public sealed partial class Sprite : Object
{
    Vector2 m_pivot;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        => new() { texture = texture, rect = rect, m_pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot => new(m_pivot.x * rect.width, m_pivot.y * rect.height);
    public float pixelsPerUnit { get; private set; }
}

/// <summary>
/// Keeps the values it is given. material makes a per-renderer copy of the shared
/// material on first use (named "... (Instance)") that then is the shared one, as in Unity.
/// Property blocks are kept per material index (-1: the whole renderer). bounds: centre at
/// transform.position, size lossyScale.
/// </summary>
public partial class Renderer : Component
{
    Material[] m_materials = new Material[0];
    Dictionary<int, Dictionary<string, object>> m_blocks = new();
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public int sortingLayerID { get; set; }
    public int sortingOrder { get; set; }
    public Bounds bounds { get { var s = transform.lossyScale; return new(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))); } }
    public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { var a = m_materials.Length > 0 ? sharedMaterials : new Material[1]; a[0] = value; m_materials = a; } }
    public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value?.Clone() ?? new Material[0]; }
    public Material material => Own(0);

    Material Own(int i)
    {
        var m = i < m_materials.Length ? m_materials[i] : null;
        if (m == null || m.m_instanceOf == (object)this) return m;
        var a = sharedMaterials;
        a[i] = new Material(m) { name = m.name + " (Instance)", m_instanceOf = this };
        m_materials = a;
        return a[i];
    }

    public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.m_props = m_blocks.TryGetValue(materialIndex, out var d) ? new(d) : new();
    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        if (properties == null || properties.isEmpty) m_blocks.Remove(materialIndex);
        else m_blocks[materialIndex] = new(properties.m_props);
    }
    internal override void AfterClone() { var b = m_blocks; m_blocks = new(); foreach (var kv in b) m_blocks[kv.Key] = new(kv.Value); }
}

public partial class MeshRenderer : Renderer { }
public partial class ParticleSystemRenderer : Renderer { }

public partial class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
}

/// <summary>mesh and sharedMesh are the same object here.</summary>
public sealed partial class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

/// <summary>Keeps its target texture; nothing is drawn.</summary>
public partial class Camera : Behaviour
{
    public RenderTexture targetTexture { get; set; }
}
