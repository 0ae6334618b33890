// Stand-in for UnityEngine.Transform and RectTransform: hierarchy and local/world maths.
using System;
using System.Collections.Generic;
using HostStandIn;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform parent_;
    internal readonly List<Transform> children = new List<Transform>();
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    Matrix4x4 l2w, w2l;
    int l2wVer = -1, w2lVer = -1;

    internal Transform() { }

    public Transform parent { get => parent_; set => SetParent(value, true); }
    public Vector3 localPosition { get => lp; set { lp = value; Engine.Changed(); } }
    public Quaternion localRotation { get => lr; set { lr = value.normalized; Engine.Changed(); } }
    public Vector3 localScale { get => ls; set { ls = value; Engine.Changed(); } }

    public Vector3 position
    {
        get => parent_ is null ? lp : parent_.localToWorldMatrix.MultiplyPoint3x4(lp);
        set => localPosition = parent_ is null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => parent_ is null ? lr : parent_.rotation * lr;
        set => localRotation = parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parent_ is null ? ls : Vector3.Scale(parent_.lossyScale, ls);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    // Cached until anything in the scene changes (Engine.Version).
    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            if (l2wVer != Engine.Version)
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                l2w = parent_ is null ? m : parent_.localToWorldMatrix * m;
                l2wVer = Engine.Version;
            }
            return l2w;
        }
    }
    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            if (w2lVer != Engine.Version) { w2l = localToWorldMatrix.inverse; w2lVer = Engine.Version; }
            return w2l;
        }
    }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public Transform root { get { var t = this; while (!(t.parent_ is null)) t = t.parent_; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    // A direct child by name, or a path "a/b" below this transform.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            t = t.children.Find(c => c.go.name == part);
            if (t is null) return null;
        }
        return t;
    }

    public bool IsChildOf(Transform p)
    {
        for (var t = this; !(t is null); t = t.parent_) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == null) p = null;
        if (ReferenceEquals(p, parent_)) return;
        if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("Cannot parent a transform under itself.");
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        Link(p);
        if (worldPositionStays)
        {
            lp = p is null ? wp : p.InverseTransformPoint(wp);
            lr = p is null ? wr : Quaternion.Inverse(p.rotation) * wr;
            ls = p is null ? ws : Vector3.Scale(ws, Registry.Inv(p.lossyScale));
        }
        Engine.Changed();
        Registry.Awaken(go);
    }

    internal void Link(Transform p)
    {
        parent_?.children.Remove(this);
        parent_ = p;
        p?.children.Add(this);
        Engine.Changed();
    }
}

// Values are held; there is no layout.
public sealed class RectTransform : Transform
{
    internal RectTransform() { }

    public Vector2 sizeDelta { get; set; }
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// Held apart from the transform in this stub: setting anchoredPosition or the offsets never
    /// moves localPosition or position, unlike Unity, where they move the transform.
    /// </summary>
    public Vector3 anchoredPosition3D { get; set; }
    public Vector2 anchoredPosition { get => anchoredPosition3D; set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z); }
    public Vector2 offsetMin
    {
        get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y)); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y); }
    }
}
