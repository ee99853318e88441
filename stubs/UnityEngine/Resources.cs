// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Assets by path, registered by the game stand-in.
/// <para>Building prefabs: set <see cref="BuildingAssets"/> to true, build the GameObjects (new
/// GameObject, AddComponent, SetParent, Instantiate of other prefabs...), set it back to false,
/// then <see cref="Register"/> each root under its path. Objects built in asset mode belong to no
/// scene, get no Awake/OnEnable/Start, are never destroyed by a scene unload, and Destroy refuses
/// them (as it refuses assets). Instantiate of such a prefab makes a live object in the active
/// scene that gets its messages. Register also turns an already-built GameObject into an asset
/// (it leaves its scene; messages it already got are not undone).</para>
/// <para>Load&lt;T&gt; of a path holding a GameObject returns its T component when T is a component type.</para>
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

    public static Object Load(string path) => s_assets.TryGetValue(Normalize(path), out var o) && o != null ? o : null;
    public static Object Load(string path, Type systemTypeInstance)
    {
        var o = Load(path);
        if (o == null || systemTypeInstance.IsInstanceOfType(o)) return o;
        return o is GameObject g && typeof(Component).IsAssignableFrom(systemTypeInstance) ? g.GetComponent(systemTypeInstance) : null;
    }
    public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

    /// <summary>Every live object of the type: scene objects, inactive ones and assets included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Cast<T>(Object.Find(typeof(T), false, true));
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.Find(type, false, true);
}

/// <summary>
/// Copies serialized fields (public ones and [SerializeField] ones, not [NonSerialized], static
/// or readonly; of serializable types) by name. Engine objects are kept by identity; lists,
/// arrays and [Serializable] values are copied. ToJson returns a small JSON key into a table of
/// the copied values rather than the full JSON text; FromJsonOverwrite and FromJson read it back.
/// </summary>
public static partial class JsonUtility
{
    static readonly Dictionary<string, Dictionary<string, object>> s_table = new();
    static int s_next;

    public static string ToJson(object obj) => ToJson(obj, false);
    public static string ToJson(object obj, bool prettyPrint)
    {
        if (obj == null) return "";
        var values = new Dictionary<string, object>();
        foreach (var f in Fields(obj.GetType())) values[f.Name] = Copy(f.GetValue(obj), 0);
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
                f.SetValue(objectToOverwrite, Copy(v, 0));
    }

    public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
    public static object FromJson(string json, Type type)
    {
        if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
        var o = Activator.CreateInstance(type, true);
        FromJsonOverwrite(json, o);
        return o;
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
        || (t.Namespace == "UnityEngine" && t.IsValueType) || Object.IsUserSerializable(t) && !t.IsGenericType;

    static object Copy(object v, int depth)
    {
        if (v == null || v is Object || v is string || depth > 10) return v;
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || (t.IsValueType && t.Namespace == "UnityEngine")) return v;
        if (v is Array a)
        {
            var c = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) c.SetValue(Copy(a.GetValue(i), depth + 1), i);
            return c;
        }
        if (v is IList l)
        {
            var c = (IList)Activator.CreateInstance(t);
            foreach (var x in l) c.Add(Copy(x, depth + 1));
            return c;
        }
        var o = Activator.CreateInstance(t, true);
        foreach (var f in Fields(t)) f.SetValue(o, Copy(f.GetValue(v), depth + 1));
        return o;
    }
}
