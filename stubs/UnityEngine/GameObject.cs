// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// A scene object: a Transform first, then its components in the order added. New objects
/// belong to the active scene, or are assets when built while Resources.BuildingAssets is on.
/// Messages follow Unity: Awake once when first active in a scene, OnEnable/OnDisable as
/// activeInHierarchy or enabled change, OnDestroy when destroyed (only after Awake).
/// </summary>
public sealed partial class GameObject : Object
{
    static readonly List<GameObject> s_all = new();
    static int s_pruneAt = 1024;
    internal static bool s_defer;
    internal static readonly List<Component> s_deferred = new();

    internal readonly List<Component> m_components = new();
    internal readonly Transform m_transform;
    internal bool m_active = true, m_assetRoot;
    internal int m_layer;
    internal SceneInfo m_scene;

    public GameObject(string name)
    {
        m_name = name ?? "";
        m_assetRoot = Resources.BuildingAssets;
        if (!m_assetRoot) m_scene = SceneManager.ActiveInfo;
        m_transform = new Transform { m_go = this };
        m_components.Add(m_transform);
        if (s_all.Count >= s_pruneAt) { s_all.RemoveAll(g => g.m_destroyed); s_pruneAt = Math.Max(1024, s_all.Count * 2); }
        s_all.Add(this);
    }

    internal static List<GameObject> Live() { s_all.RemoveAll(g => g.m_destroyed); return new List<GameObject>(s_all); }

    internal void Check() { if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it."); }

    public Transform transform { get { Check(); return m_transform; } }
    public GameObject gameObject => this;
    /// <summary>
    /// Any int is stored as the layer in this stub, and reading it never checks for destruction;
    /// Unity accepts only layers 0 to 31 and logs an error for others.
    /// </summary>
    public int layer { get => m_layer; set => m_layer = value; }
    /// <summary>
    /// activeSelf and activeInHierarchy still answer after the object is destroyed in this stub,
    /// while Unity throws MissingReferenceException when they are read on a destroyed GameObject.
    /// </summary>
    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.m_go.activeInHierarchy);
    internal GameObject RootObject { get { var t = m_transform; while (t.m_parent != null) t = t.m_parent; return t.m_go; } }
    /// <summary>False for assets (prefabs registered in Resources or built in asset mode): they get no messages.</summary>
    internal bool IsLive => !RootObject.m_assetRoot;
    public Scene scene => IsLive ? new Scene(RootObject.m_scene) : default;

    public void SetActive(bool value)
    {
        Check();
        if (m_active == value) return;
        bool was = activeInHierarchy;
        m_active = value;
        if (was != activeInHierarchy && IsLive) Propagate(!was);
    }

    /// <summary>Sends activation messages down the part of the hierarchy whose activeInHierarchy just changed.</summary>
    internal void Propagate(bool on)
    {
        foreach (var c in m_components.ToArray()) { if (on) Enable(c); else Disable(c); }
        foreach (var ch in m_transform.m_children.ToArray()) if (ch.m_go.m_active) ch.m_go.Propagate(on);
    }

    internal static void Enable(Component c)
    {
        if (c.m_destroyed || !c.m_go.activeInHierarchy || !c.m_go.IsLive) return;
        if (s_defer) { s_deferred.Add(c); return; }
        if (!c.m_awoken)
        {
            c.m_awoken = true;
            Send(c, "Awake");
            if (c.m_destroyed || !c.m_go.activeInHierarchy) return;
        }
        if (c is Behaviour b && b.m_enabled && !b.m_enabledSent)
        {
            b.m_enabledSent = true;
            Send(b, "OnEnable");
            if (b is MonoBehaviour m && !m.m_started) Frames.s_starts.Add(m);
        }
    }

    internal static void Disable(Component c)
    {
        if (c is Behaviour b && b.m_enabledSent) { b.m_enabledSent = false; Send(b, "OnDisable"); }
        if (c is MonoBehaviour m) Frames.StopAll(m);
    }

    internal void DestroyTree()
    {
        var all = new List<GameObject>();
        Gather(all);
        foreach (var g in all) foreach (var c in g.m_components.ToArray()) Disable(c);
        foreach (var g in all) foreach (var c in g.m_components.ToArray()) if (c.m_awoken && !c.m_destroyed) Send(c, "OnDestroy");
        m_transform.Attach(null);
        foreach (var g in all)
        {
            foreach (var c in g.m_components) c.m_destroyed = true;
            g.m_destroyed = true;
        }
    }

    void Gather(List<GameObject> into) { into.Add(this); foreach (var ch in m_transform.m_children) ch.m_go.Gather(into); }

    // ---- Components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        Check();
        if (componentType == typeof(Transform)) return m_transform;
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.m_go = this;
        m_components.Add(c);
        if (IsLive && activeInHierarchy) Enable(c);
        return c;
    }

    public Component GetComponent(Type type) { Check(); foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => Cast<T>(Collect(typeof(T), 0, true, false));
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => First<T>(Collect(typeof(T), 1, includeInactive, true));
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Cast<T>(Collect(typeof(T), 1, includeInactive, false));
    public T GetComponentInParent<T>() => First<T>(Collect(typeof(T), -1, false, true));

    static T First<T>(List<Component> l) => l.Count > 0 ? (T)(object)l[0] : default;

    /// <summary>dir 0: this object; 1: this and its children depth first; -1: this and its parents.</summary>
    List<Component> Collect(Type type, int dir, bool includeInactive, bool first)
    {
        Check();
        var found = new List<Component>();
        if (dir >= 0) Down(type, dir > 0, includeInactive || dir == 0, first, found);
        else
            for (var t = m_transform; t != null && !(first && found.Count > 0); t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) t.m_go.Down(type, false, true, first, found);
        return found;
    }

    void Down(Type type, bool children, bool includeInactive, bool first, List<Component> found)
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (var c in m_components)
            if (type.IsInstanceOfType(c)) { found.Add(c); if (first) return; }
        if (children)
            foreach (var ch in m_transform.m_children)
            {
                ch.m_go.Down(type, true, includeInactive, first, found);
                if (first && found.Count > 0) return;
            }
    }
}

/// <summary>Base of everything attached to a GameObject.</summary>
public partial class Component : Object
{
    internal GameObject m_go;
    internal bool m_awoken;

    public GameObject gameObject
    {
        get
        {
            if (m_destroyed) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
            return m_go;
        }
    }
    public Transform transform => gameObject.m_transform;

    internal void DestroyComponent()
    {
        if (this is Transform) { Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead."); return; }
        GameObject.Disable(this);
        if (m_awoken) Send(this, "OnDestroy");
        m_go?.m_components.Remove(this);
        m_destroyed = true;
    }

    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

/// <summary>A component that can be enabled; OnEnable/OnDisable follow enabled on an active object.</summary>
public partial class Behaviour : Component
{
    internal bool m_enabled = true, m_enabledSent;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            if (m_go == null || m_destroyed || !m_awoken) return;
            if (value) { if (m_go.activeInHierarchy && m_go.IsLive) GameObject.Enable(this); }
            else if (m_enabledSent) { m_enabledSent = false; Send(this, "OnDisable"); }
        }
    }

    /// <summary>True between OnEnable and OnDisable: enabled, on an object active in a scene.</summary>
    public bool isActiveAndEnabled => m_enabledSent && !m_destroyed;
}

/// <summary>
/// Script base. StartCoroutine runs the routine to its first yield at once; Frames.Run resumes it.
/// Deactivating or destroying the object stops its coroutines; disabling the behaviour does not.
/// </summary>
public partial class MonoBehaviour : Behaviour
{
    internal bool m_started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_destroyed || m_go == null || !m_go.activeInHierarchy || !m_go.IsLive)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Frames.Start(this, routine);
    }
    public void StopCoroutine(Coroutine routine) => Frames.Stop(this, co => co == routine);
}
