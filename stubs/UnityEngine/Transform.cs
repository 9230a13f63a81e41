// Stand-in for the engine's Transform and RectTransform: parent, ordered children, sibling order,
// path look-up, and points carried between local spaces. A RectTransform places itself in its
// parent's rect from its anchors, pivot, size delta and anchored position, as the engine does.
// Rotations are kept as values (forward follows them); points are moved and scaled, not rotated.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    [NonSerialized] internal Transform? m_parent;
    [NonSerialized] internal readonly List<Transform> m_children = new();

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localPosition { get; set; }

    /// <summary>Where the origin lies in the world.</summary>
    public Vector3 position
    {
        get => m_parent == null ? LocalOrigin : m_parent.TransformPoint(LocalOrigin);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    /// <summary>The parents' rotations are not combined: the stand-in's scenes turn roots only.</summary>
    public Quaternion rotation
    {
        get => localRotation;
        set => localRotation = value;
    }

    public Vector3 forward => localRotation * Vector3.forward;

    public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform? parent => m_parent;

    public int childCount => m_children.Count;

    /// <summary>Where this transform's origin lies in its parent's space.</summary>
    internal virtual Vector3 LocalOrigin => localPosition;

    public Transform GetChild(int index) => m_children[index];

    /// <summary>Local values are kept whatever worldPositionStays says.</summary>
    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        gameObject.Refresh();
    }

    public int GetSiblingIndex() => m_parent?.m_children.IndexOf(this) ?? 0;

    public void SetSiblingIndex(int index)
    {
        if (m_parent == null) return;
        var siblings = m_parent.m_children;
        siblings.Remove(this);
        siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t.m_parent)
            if (t == parent) return true;
        return false;
    }

    /// <summary>A child by name, or a path of names separated by '/'; null when missing.</summary>
    public Transform? Find(string path)
    {
        var current = this;
        foreach (var part in path.Split('/'))
        {
            current = current.m_children.Find(child => child.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        var inParent = LocalOrigin + Vector3.Scale(localScale, position);
        return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var inParent = m_parent == null ? position : m_parent.InverseTransformPoint(position);
        var offset = inParent - LocalOrigin;
        return new Vector3(offset.x / localScale.x, offset.y / localScale.y, offset.z / localScale.z);
    }
}

public sealed class RectTransform : Transform
{
    public enum Axis
    {
        Horizontal,
        Vertical,
    }

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 anchoredPosition { get; set; }

    /// <summary>The lower left corner, from the lower left anchor.</summary>
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set => SetOffsets(value, offsetMax);
    }

    /// <summary>The upper right corner, from the upper right anchor.</summary>
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set => SetOffsets(offsetMin, value);
    }

    /// <summary>In this rect's own space: the pivot is the origin.</summary>
    public Rect rect
    {
        get
        {
            var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    internal override Vector3 LocalOrigin
    {
        get
        {
            var parentRect = ParentRect;
            var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return parentRect.min + Vector2.Scale(anchor, parentRect.size) + anchoredPosition;
        }
    }

    /// <summary>Makes the rect that long along the axis, its anchors kept.</summary>
    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        var i = (int)axis;
        var fromAnchors = i == 0 ? (anchorMax.x - anchorMin.x) * ParentRect.width : (anchorMax.y - anchorMin.y) * ParentRect.height;
        sizeDelta = i == 0 ? new Vector2(size - fromAnchors, sizeDelta.y) : new Vector2(sizeDelta.x, size - fromAnchors);
    }

    /// <summary>Lower left, upper left, upper right, lower right, in the world.</summary>
    public void GetWorldCorners(Vector3[] fourCorners)
    {
        var r = rect;
        fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
        fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
        fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
        fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }

    private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : default;

    private void SetOffsets(Vector2 min, Vector2 max)
    {
        sizeDelta = max - min;
        anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
    }
}
