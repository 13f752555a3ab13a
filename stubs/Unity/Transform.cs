// Stand-in for the host engine (UnityEngine): Transform hierarchy with real local/world math, and RectTransform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal List<Transform> Children = new List<Transform>();

        internal Transform() { }

        // --- hierarchy ---
        public Transform parent => _parent;
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        /// <summary>
        /// An out-of-range index throws List's ArgumentOutOfRangeException here, whereas Unity
        /// throws UnityException ("Transform child out of bounds").
        /// </summary>
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            if (ReferenceEquals(p, _parent)) return;
            for (Transform t = p; t != null; t = t._parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("Can't parent a transform to itself or its child."); return; }
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                SetLossyScale(scale);
            }
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        // --- local values ---
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        // --- world values ---
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent != null ? _parent.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent != null ? _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition) : _localPosition;
            set => _localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// World scale here is the per-axis product of the local scales up the chain, ignoring
        /// rotations. Unity derives lossyScale from the world matrix, so the two differ under a
        /// rotated, unevenly scaled parent.
        /// </summary>
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

        internal void SetLossyScale(Vector3 s)
        {
            Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
            _localScale = new Vector3(ps.x != 0f ? s.x / ps.x : s.x, ps.y != 0f ? s.y / ps.y : s.y, ps.z != 0f ? s.z / ps.z : s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        // --- moving ---
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // --- host plumbing ---
        internal virtual void CopyLocalTo(Transform t)
        {
            t._localPosition = _localPosition;
            t._localRotation = _localRotation;
            t._localScale = _localScale;
        }

        // Moves this transform's place in the hierarchy, and its children, over to a replacement.
        internal void HandOver(Transform replacement)
        {
            CopyLocalTo(replacement);
            if (_parent != null)
            {
                int i = _parent.Children.IndexOf(this);
                _parent.Children[i] = replacement;
                replacement._parent = _parent;
                _parent = null;
            }
            foreach (Transform c in Children) { c._parent = replacement; replacement.Children.Add(c); }
            Children.Clear();
        }

        internal void DetachForDestroy()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        internal override void AfterClone(Dictionary<Object, Object> map) { }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// In this stub anchoredPosition is only a stored value with no link to localPosition,
        /// whereas in Unity setting either one moves the other.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        internal override void CopyLocalTo(Transform t)
        {
            base.CopyLocalTo(t);
            if (t is RectTransform r)
            {
                r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = anchoredPosition;
                r.sizeDelta = sizeDelta; r.pivot = pivot;
            }
        }
    }
}
