// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// Base of every engine object. A destroyed object equals null under ==, != and the bool
/// conversion, as in Unity. Instantiate clones a GameObject with its children and components:
/// component fields are copied memberwise, then every reference into the source hierarchy
/// (lists and arrays included) is pointed at the clone's counterpart.
/// Destroy takes effect at the end of the frame (Frames.Run) or after its delay.
/// </summary>
public partial class Object
{
    static int s_nextId;
    static int s_pruneAt = 256;
    static readonly List<WeakReference<Object>> s_loose = new();
    int m_id;
    internal bool m_destroyed, m_asset;
    internal string m_name = "";

    public Object()
    {
        m_id = ++s_nextId;
        if (!(this is GameObject) && !(this is Component)) Track(this);
    }

    static void Track(Object o)
    {
        if (s_loose.Count >= s_pruneAt)
        {
            s_loose.RemoveAll(w => !w.TryGetTarget(out var x) || x.m_destroyed);
            s_pruneAt = Math.Max(256, s_loose.Count * 2);
        }
        s_loose.Add(new WeakReference<Object>(o));
    }

    /// <summary>Every live object that is not a GameObject or a component.</summary>
    internal static IEnumerable<Object> LooseObjects()
    {
        foreach (var w in s_loose.ToArray())
            if (w.TryGetTarget(out var o) && !o.m_destroyed) yield return o;
    }

    public string name
    {
        get => this is Component c && c.m_go != null ? c.m_go.m_name : m_name;
        set { if (this is Component c && c.m_go != null) c.m_go.m_name = value; else m_name = value; }
    }

    public int GetInstanceID() => m_id;
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
    public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_destroyed;

    // ---- Instantiate ----
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

    static Object Clone(Object original, Transform parent, bool world, Vector3? pos, Quaternion? rot)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original as GameObject ?? (original as Component)?.m_go;
        if (src == null)
        {
            var copy = (Object)original.MemberwiseClone();
            copy.m_id = ++s_nextId;
            copy.m_asset = false;
            copy.m_name = original.m_name + "(Clone)";
            Track(copy);
            copy.AfterClone();
            return copy;
        }
        var map = new Dictionary<object, object>(RefEq.Instance);
        GameObject root = CloneTree(src, map);
        root.m_name = src.m_name + "(Clone)";
        foreach (var clone in map.Values)
            if (clone is Component c && !(clone is Transform)) RemapFields(c, map);
        Transform t = root.m_transform, st = src.m_transform;
        if (parent != null) t.Attach(parent);
        if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        else if (parent == null || world)
        {
            t.position = st.position;
            t.rotation = st.rotation;
            if (parent != null) { Vector3 ls = st.lossyScale, ps = parent.lossyScale; t.m_localScale = new(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z)); }
        }
        if (root.IsLive && root.activeInHierarchy) root.Propagate(true);
        return (Object)map[original];
    }

    internal static float Div(float a, float b) => b == 0f ? 0f : a / b;

    static GameObject CloneTree(GameObject s, Dictionary<object, object> map)
    {
        var g = new GameObject(s.m_name) { m_active = s.m_active, m_layer = s.m_layer };
        map[s] = g;
        map[s.m_transform] = g.m_transform;
        g.m_transform.m_localPosition = s.m_transform.m_localPosition;
        g.m_transform.m_localRotation = s.m_transform.m_localRotation;
        g.m_transform.m_localScale = s.m_transform.m_localScale;
        foreach (var c in s.m_components)
        {
            if (c is Transform) continue;
            // MemberwiseClone copies every field, private ones without SerializeField included,
            // and a plain class object held in a field stays the same instance in source and
            // clone. Unity clones through serialization, so in Unity the fields it does not
            // serialize start from their initializers, and a serializable class value gets its own
            // copy.
            var k = (Component)c.MemberwiseClone();
            k.m_id = ++s_nextId;
            k.m_go = g;
            k.m_awoken = false;
            if (k is Behaviour b) b.m_enabledSent = false;
            if (k is MonoBehaviour m) m.m_started = false;
            k.AfterClone();
            g.m_components.Add(k);
            map[c] = k;
        }
        foreach (var ch in s.m_transform.m_children) CloneTree(ch.m_go, map).m_transform.Attach(g.m_transform);
        return g;
    }

    /// <summary>Called on a fresh clone (component or asset) so it can copy the collections it owns.</summary>
    internal virtual void AfterClone() { }

    static readonly Dictionary<Type, FieldInfo[]> s_fields = new();

    /// <summary>Reference-type instance fields declared below the engine's bookkeeping base classes.</summary>
    static FieldInfo[] RefFields(Type type)
    {
        lock (s_fields)
        {
            if (s_fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType && f.FieldType != typeof(string) && !f.FieldType.IsPointer) list.Add(f);
            return s_fields[type] = list.ToArray();
        }
    }

    static void RemapFields(Component c, Dictionary<object, object> map)
    {
        foreach (var f in RefFields(c.GetType()))
        {
            var v = f.GetValue(c);
            var r = Remap(v, map);
            if (!ReferenceEquals(v, r)) f.SetValue(c, r);
        }
    }

    static object Remap(object v, Dictionary<object, object> map)
    {
        if (v is Object) return map.TryGetValue(v, out var m) ? m : v;
        if (!(v is IList list)) return v;
        var t = v.GetType();
        // Lists and arrays are serialized by value, so a clone always gets its own copy.
        if (t.IsArray) { var a = Array.CreateInstance(t.GetElementType(), list.Count); for (int i = 0; i < a.Length; i++) a.SetValue(Remap(list[i], map), i); return a; }
        // Any other collection, a Dictionary for one, comes back unchanged, so the clone shares it
        // with the source. Unity does not serialize dictionaries, so a Unity clone holds whatever
        // that field's initializer gives.
        if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>)) return v;
        var nl = (IList)Activator.CreateInstance(t);
        foreach (var x in list) nl.Add(Remap(x, map));
        return nl;
    }

    // ---- Destroy ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (obj == null) return;
        if (IsAsset(obj)) { Debug.LogError("Destroying assets is not permitted to avoid data loss."); return; }
        Frames.QueueDestroy(obj, t);
    }
    public static void DestroyImmediate(Object obj)
    {
        if (obj == null) return;
        if (IsAsset(obj)) { Debug.LogError("Destroying assets is not permitted to avoid data loss."); return; }
        DestroyNow(obj);
    }

    /// <summary>Assets: objects registered in Resources and objects built while Resources.BuildingAssets was on.</summary>
    internal static bool IsAsset(Object o) => o.m_asset || (o is GameObject g ? !g.IsLive : o is Component c && c.m_go != null && !c.m_go.IsLive);

    internal static void DestroyNow(Object o)
    {
        if (o is null || o.m_destroyed) return;
        if (o is GameObject g) g.DestroyTree();
        else if (o is Component c) c.DestroyComponent();
        else { o.OnAssetDestroy(); o.m_destroyed = true; }
    }

    internal virtual void OnAssetDestroy() { }

    public static void DontDestroyOnLoad(Object target)
    {
        var g = target as GameObject ?? (target as Component)?.m_go;
        if (g == null || !g.IsLive) return;
        if (g.m_transform.m_parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
        g.m_scene = SceneManagement.SceneManager.DontDestroyInfo;
    }

    // ---- Finding ----
    /// <summary>Scene objects (not assets) on active GameObjects, and live non-asset objects such as materials.</summary>
    public static T FindObjectOfType<T>() where T : Object { var a = FindObjectsOfType<T>(); return a.Length > 0 ? a[0] : null; }
    public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(Find(typeof(T), true, false));

    internal static T[] Cast<T>(IList list) { var a = new T[list.Count]; for (int i = 0; i < a.Length; i++) a[i] = (T)list[i]; return a; }

    /// <summary>Live objects of a type; sceneOnly skips assets, includeInactive keeps inactive GameObjects.</summary>
    internal static Object[] Find(Type type, bool sceneOnly, bool includeInactive)
    {
        var found = new List<Object>();
        foreach (var g in GameObject.Live())
        {
            if (sceneOnly && (!g.IsLive || (!includeInactive && !g.activeInHierarchy))) continue;
            if (type.IsInstanceOfType(g)) found.Add(g);
            foreach (var c in g.m_components) if (type.IsInstanceOfType(c)) found.Add(c);
        }
        foreach (var o in LooseObjects()) if (type.IsInstanceOfType(o) && (!sceneOnly || !o.m_asset)) found.Add(o);
        return found.ToArray();
    }

    // ---- Messages ----
    static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

    /// <summary>
    /// Calls a parameterless message (Awake, OnEnable, ...) found by name, private ones and ones
    /// declared on base classes included; the most-derived declaration is called once. An
    /// exception is logged, as Unity does, and does not reach the caller.
    /// </summary>
    internal static object Send(object target, string message)
    {
        var type = target.GetType();
        MethodInfo m;
        lock (s_messages)
        {
            if (!s_messages.TryGetValue((type, message), out m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
        }
        if (m == null) return null;
        try { return m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }
}

internal sealed class RefEq : IEqualityComparer<object>
{
    public static readonly RefEq Instance = new RefEq();
    public new bool Equals(object a, object b) => ReferenceEquals(a, b);
    public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
}

/// <summary>Scriptable data object. CreateInstance and Instantiate send Awake and OnEnable; destroying sends OnDisable and OnDestroy.</summary>
public partial class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var o = (T)Activator.CreateInstance(typeof(T), true);
        Send(o, "Awake");
        Send(o, "OnEnable");
        return o;
    }

    internal override void AfterClone()
    {
        // Unity clones through serialization, so lists and arrays are the clone's own.
        foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            if (f.GetValue(this) is IList l && (l is Array || f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                f.SetValue(this, l is Array a ? a.Clone() : Activator.CreateInstance(l.GetType(), l));
        Send(this, "Awake");
        Send(this, "OnEnable");
    }

    internal override void OnAssetDestroy() { Send(this, "OnDisable"); Send(this, "OnDestroy"); }
}

public partial class UnityException : Exception { public UnityException(string message) : base(message) { } }
public partial class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

[AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
