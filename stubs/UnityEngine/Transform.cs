// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Position, rotation and scale, local to the parent; world values are composed up the
/// parent chain (scale, then rotation, then translation). foreach visits the children.
/// </summary>
public partial class Transform : Component, IEnumerable
{
    internal Vector3 m_localPosition, m_localScale = Vector3.one;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new();

    internal Transform() { }

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
    public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p)
    {
        var q = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
        return m_parent == null ? q : m_parent.TransformPoint(q);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var q = m_parent == null ? p : m_parent.InverseTransformPoint(p);
        return Unscale(Quaternion.Inverse(m_localRotation) * (q - m_localPosition));
    }
    public Vector3 TransformVector(Vector3 v)
    {
        var q = m_localRotation * Vector3.Scale(m_localScale, v);
        return m_parent == null ? q : m_parent.TransformVector(q);
    }
    Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }

    // ---- Hierarchy ----
    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
    public int childCount => m_children.Count;
    /// <summary>
    /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, while
    /// Unity throws a UnityException saying the transform child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => m_children[index];
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t.m_parent) if (t == parent) return true;
        return false;
    }

    /// <summary>A direct child by name; '/' separates path segments, each a direct child of the previous one.</summary>
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.m_children) if (c.m_go.m_name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    public IEnumerator GetEnumerator() { for (int i = 0; i < m_children.Count; i++) yield return m_children[i]; }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == m_parent) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or of one of its children."); return; }
        var g = m_go;
        bool wasOn = g.IsLive && g.activeInHierarchy;
        Vector3 pos = position, ls = lossyScale;
        Quaternion rot = rotation;
        Attach(p);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            m_localScale = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
        }
        bool isOn = g.IsLive && g.activeInHierarchy;
        if (wasOn != isOn) g.Propagate(isOn);
    }

    /// <summary>Moves under a new parent keeping local values; a new root keeps its old root's scene and asset state.</summary>
    internal void Attach(Transform p)
    {
        if (p == null && m_parent != null)
        {
            var oldRoot = root.m_go;
            m_go.m_scene = oldRoot.m_scene;
            m_go.m_assetRoot = oldRoot.m_assetRoot;
        }
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }
}
