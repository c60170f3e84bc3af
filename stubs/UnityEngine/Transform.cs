// Stand-in for the Unity engine: Transform (hierarchy, local and world position, rotation and
// scale through the parent chain) and RectTransform (holds its layout values; no layout engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds the hierarchy as a parent link plus a child list, and works out world position,
    /// rotation and scale by walking the parent chain on each read, with nothing cached. In this
    /// stub a RectTransform has no anchors and no settable pivot, unlike Unity's, so its rect comes
    /// from sizeDelta alone.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentField;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        private Vector3 localPositionField = Vector3.zero;
        private Quaternion localRotationField = Quaternion.identity;
        private Vector3 localScaleField = Vector3.one;

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }

        public Vector3 position
        {
            get => parentField is null ? localPositionField : parentField.TransformPoint(localPositionField);
            set => localPositionField = parentField is null ? value : parentField.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentField is null ? localRotationField : parentField.rotation * localRotationField;
            set => localRotationField = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        /// <summary>World scale, component by component (no skew).</summary>
        public Vector3 lossyScale => parentField is null ? localScaleField : Vector3.Scale(parentField.lossyScale, localScaleField);

        internal void SetWorldScale(Vector3 scale)
        {
            var p = parentField is null ? Vector3.one : parentField.lossyScale;
            localScaleField = new Vector3(Div(scale.x, p.x), Div(scale.y, p.y), Div(scale.z, p.z));
        }

        private static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Local point to world, through the parent chain.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPositionField + localRotationField * Vector3.Scale(localScaleField, point);
            return parentField is null ? p : parentField.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (!(parentField is null)) point = parentField.InverseTransformPoint(point);
            var p = Quaternion.Inverse(localRotationField) * (point - localPositionField);
            return new Vector3(Div(p.x, localScaleField.x), Div(p.y, localScaleField.y), Div(p.z, localScaleField.z));
        }

        /// <summary>The world axis-aligned box around a local box (for colliders and renderers).</summary>
        internal Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
        {
            var half = localSize * 0.5f;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var corner = TransformPoint(localCenter + new Vector3((i & 1) == 0 ? -half.x : half.x,
                                                                     (i & 2) == 0 ? -half.y : half.y,
                                                                     (i & 4) == 0 ? -half.z : half.z));
                min = i == 0 ? corner : new Vector3(Math.Min(min.x, corner.x), Math.Min(min.y, corner.y), Math.Min(min.z, corner.z));
                max = i == 0 ? corner : new Vector3(Math.Max(max.x, corner.x), Math.Max(max.y, corner.y), Math.Max(max.z, corner.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        // ---- hierarchy ----

        /// <summary>Setting the parent keeps the world position, as SetParent(p) does.</summary>
        public Transform parent { get => parentField; set => SetParent(value, true); }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Attach(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                SetWorldScale(scale);
            }
            EngineLoop.SyncTree(gameObject);
        }

        /// <summary>Links under the parent (last sibling) keeping the local values; no lifecycle.</summary>
        internal void Attach(Transform p)
        {
            Detach();
            parentField = p;
            p?.children.Add(this);
        }

        internal void Detach()
        {
            parentField?.children.Remove(this);
            parentField = null;
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetSiblingIndex(int index)
        {
            if (parentField is null) return;
            var list = parentField.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        /// <summary>Iterates a snapshot of the children.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>AddComponent&lt;RectTransform&gt;: the new transform takes this one's place.</summary>
        internal void ReplaceWith(Transform t)
        {
            t.localPositionField = localPositionField;
            t.localRotationField = localRotationField;
            t.localScaleField = localScaleField;
            t.parentField = parentField;
            if (!(parentField is null)) parentField.children[parentField.children.IndexOf(this)] = t;
            t.children = children;
            foreach (var child in children) child.parentField = t;
            var go = gameObject;
            go.components[0] = t;
            t.gameObjectField = go;
            destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        /// <summary>
        /// Fixed at the centre in this stub, whereas Unity's RectTransform has a settable pivot
        /// that only defaults to this value.
        /// </summary>
        private static readonly Vector2 Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; }

        /// <summary>The position relative to the anchor, taken as the local position's x and y.</summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// Unity derives the rect from the anchors, the parent's size and sizeDelta. Here sizeDelta
        /// is the whole size around the fixed pivot, so a sizeDelta of (100, 40) gives a rect from
        /// (-50, -20) with width 100 and height 40.
        /// </summary>
        public Rect rect => new Rect(-Pivot.x * sizeDelta.x, -Pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
            => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }
}
