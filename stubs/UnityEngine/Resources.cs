// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Assets by path, registered by the game stand-in. Prefabs are built with BuildingAssets on, then
/// registered: they belong to no scene, get no messages, and Destroy refuses them; an Instantiate
/// of one is live in the active scene. Load&lt;T&gt; of a GameObject returns its T component.
/// </summary>
public static partial class Resources
{
    static readonly Dictionary<string, Object> s_assets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>While true, new GameObjects are assets (see the class summary).</summary>
    public static bool BuildingAssets { get; set; }

    /// <summary>Registers (or replaces) the asset loaded from path.</summary>
    public static void Register(string path, Object asset)
    {
        if (asset is GameObject g)
        {
            if (g.m_transform.m_parent != null) g.m_transform.Attach(null);
            g.m_assetRoot = true;
            g.m_scene = null;
        }
        else if (asset != null) asset.m_asset = true;
        s_assets[Normalize(path)] = asset;
    }

    static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

    public static T Load<T>(string path) where T : Object
    {
        if (!s_assets.TryGetValue(Normalize(path), out var o) || o == null) return null;
        return o as T ?? (o is GameObject g && typeof(Component).IsAssignableFrom(typeof(T)) ? g.GetComponent<T>() : null);
    }

    /// <summary>Every live object of the type: scene objects, inactive ones and assets included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Cast<T>(Object.Find(typeof(T), false, true));
}

/// <summary>
/// Copies serialized fields (public ones and [SerializeField] ones, not [NonSerialized], static
/// or readonly; of serializable types) by name. Engine objects are kept by identity; lists and
/// arrays are copied. ToJson returns a small JSON key into a table of the copied values rather
/// than the full JSON text; FromJsonOverwrite reads it back.
/// </summary>
public static partial class JsonUtility
{
    static readonly Dictionary<string, Dictionary<string, object>> s_table = new();
    static int s_next;

    public static string ToJson(object obj)
    {
        if (obj == null) return "";
        var values = new Dictionary<string, object>();
        foreach (var f in Fields(obj.GetType())) values[f.Name] = Copy(f.GetValue(obj));
        string key = "{\"$standInSnapshot\":" + (++s_next) + "}";
        lock (s_table) s_table[key] = values;
        return key;
    }

    public static void FromJsonOverwrite(string json, object objectToOverwrite)
    {
        if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
        if (string.IsNullOrWhiteSpace(json) || json.Trim() == "{}") return;
        Dictionary<string, object> values;
        lock (s_table) if (!s_table.TryGetValue(json, out values)) throw new ArgumentException("JSON parse error: this stand-in reads only text made by its own ToJson.");
        foreach (var f in Fields(objectToOverwrite.GetType()))
            if (values.TryGetValue(f.Name, out var v) && (v == null ? !f.FieldType.IsValueType : f.FieldType.IsInstanceOfType(v)))
                f.SetValue(objectToOverwrite, Copy(v));
    }

    static readonly Dictionary<Type, List<FieldInfo>> s_fields = new();

    static List<FieldInfo> Fields(Type type)
    {
        lock (s_fields)
        {
            if (s_fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            var seen = new HashSet<string>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType) && seen.Add(f.Name))
                        list.Add(f);
            return s_fields[type] = list;
        }
    }

    static bool Serializable(Type t)
    {
        if (t.IsArray) return t.GetArrayRank() == 1 && Elem(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Elem(t.GetGenericArguments()[0]);
        return Elem(t);
    }
    static bool Elem(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
        || (t.Namespace == "UnityEngine" && t.IsValueType);

    /// <summary>Arrays and lists (of the element types above) get a copy; other values are kept.</summary>
    static object Copy(object v)
    {
        if (v is Array a) return a.Clone();
        if (!(v is IList l)) return v;
        var c = (IList)Activator.CreateInstance(v.GetType());
        foreach (var x in l) c.Add(x);
        return c;
    }
}
