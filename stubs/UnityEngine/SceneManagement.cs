// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

internal sealed class SceneInfo
{
    internal int handle;
    internal string name;
    internal bool loaded;
}

/// <summary>A scene handle; equal (and hashed) by handle. An asset object's scene is default (invalid).</summary>
public partial struct Scene : IEquatable<Scene>
{
    readonly int m_handle;
    internal Scene(SceneInfo info) { m_handle = info?.handle ?? 0; }
    internal SceneInfo Info => SceneManager.Info(m_handle);
    public string name => Info?.name;
    public bool Equals(Scene other) => m_handle == other.m_handle;
    public override bool Equals(object other) => other is Scene s && Equals(s);
    public override int GetHashCode() => m_handle;
    public override string ToString() => name ?? "(invalid scene)";
}

/// <summary>
/// Scenes load at once, built in code by the builder registered for the name, which LoadScene runs
/// with the new scene active. Components added meanwhile get Awake/OnEnable after it returns, in
/// the order added, as a scene file's objects do. At start a scene "Startup" is loaded and active.
/// </summary>
public static partial class SceneManager
{
    static readonly Dictionary<int, SceneInfo> s_scenes = new();
    static readonly List<SceneInfo> s_loaded = new();
    static readonly Dictionary<string, Action> s_builders = new();
    static int s_nextHandle;
    static SceneInfo s_active, s_dontDestroy;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;

    static SceneInfo Create(string name, bool listed)
    {
        var info = new SceneInfo { handle = ++s_nextHandle, name = name, loaded = listed };
        s_scenes[info.handle] = info;
        if (listed) s_loaded.Add(info);
        return info;
    }

    internal static SceneInfo Info(int handle) => handle != 0 && s_scenes.TryGetValue(handle, out var i) ? i : null;
    internal static SceneInfo ActiveInfo => s_active ??= Create("Startup", true);
    internal static SceneInfo DontDestroyInfo { get { if (s_dontDestroy == null) { s_dontDestroy = Create("DontDestroyOnLoad", false); s_dontDestroy.loaded = true; } return s_dontDestroy; } }

    /// <summary>Registers (or replaces) the code that builds the scene of that name.</summary>
    public static void RegisterSceneBuilder(string name, Action builder) => s_builders[name] = builder;

    public static Scene GetActiveScene() => new Scene(ActiveInfo);
    public static Scene GetSceneByName(string name) => new Scene(s_loaded.Find(s => s.name == name));

    /// <summary>
    /// Single: unloads every loaded scene first (each raises sceneUnloaded after its objects are
    /// destroyed). Then the new scene is created and made active, its builder runs, the
    /// deferred Awake/OnEnable are sent, and sceneLoaded(scene, mode) is raised.
    /// </summary>
    public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
    {
        var previous = s_active;
        var created = Create(sceneName, false);
        var scene = new Scene(created);
        if (mode == LoadSceneMode.Single)
        {
            s_active = created; // objects made by unload handlers land in the new scene
            foreach (var info in s_loaded.ToArray()) Unload(info);
        }
        created.loaded = true;
        s_loaded.Add(created);
        s_active = created;
        bool outer = !GameObject.s_defer;
        GameObject.s_defer = true;
        try
        {
            if (s_builders.TryGetValue(sceneName, out var build)) build();
        }
        finally
        {
            if (outer)
            {
                GameObject.s_defer = false;
                var pending = GameObject.s_deferred.ToArray();
                GameObject.s_deferred.Clear();
                foreach (var c in pending) GameObject.Enable(c);
            }
            if (mode == LoadSceneMode.Additive && previous != null && previous.loaded) s_active = previous;
        }
        sceneLoaded?.Invoke(scene, mode);
    }

    /// <summary>Destroys the scene's objects, then raises sceneUnloaded.</summary>
    public static bool UnloadScene(string sceneName) => UnloadScene(GetSceneByName(sceneName));
    public static bool UnloadScene(Scene scene)
    {
        var info = scene.Info;
        if (info == null || !info.loaded || info == s_dontDestroy) return false;
        Unload(info);
        return true;
    }

    static void Unload(SceneInfo info)
    {
        foreach (var g in GameObject.Live())
            if (!g.m_destroyed && g.m_transform.m_parent == null && !g.m_assetRoot && g.m_scene == info) Object.DestroyNow(g);
        info.loaded = false;
        s_loaded.Remove(info);
        if (s_active == info) s_active = s_loaded.Count > 0 ? s_loaded[0] : null;
        sceneUnloaded?.Invoke(new Scene(info));
    }
}
