// Plain stand-in for Unity's Transform: hierarchy, local/world position, rotation, scale and matrices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.Normalized(); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : (m_parent.rotation * m_localRotation).Normalized();
            set => m_localRotation = (m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value).Normalized();
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales axis by axis up the chain and ignores rotation; Unity
        /// derives lossyScale from the world matrix, so under a rotated, non-uniformly scaled
        /// parent the two differ.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // ---------------------------------------------------------------- hierarchy

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (!(t.m_parent is null)) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// A root transform reports 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // A root transform is left as it is, so SetSiblingIndex and SetAsLastSibling do
            // nothing on it, whereas Unity reorders root objects within their scene.
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_parent) if (t == parent) return true;
            return false;
        }

        /// <summary>Finds a descendant by a name path ("a/b/c"), one level per part.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        internal List<Transform> Children() => new List<Transform>(m_children);

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in Children())
                foreach (Transform t in child.SelfAndDescendants()) yield return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (!(parent is null) && parent.IsChildOf(this)) return;
            GameObject go = gameObject;
            bool was = go.activeInHierarchy;
            Transform old = m_parent;
            AttachSilently(parent, worldPositionStays);
            bool now = go.activeInHierarchy;
            if (was != now) { if (now) go.ActivateTree(); else go.DeactivateTree(); }
            foreach (Transform t in SelfAndDescendants()) t.gameObject.SendToBehaviours("OnTransformParentChanged");
            if (!(old is null) && !old.m_destroyed) old.gameObject.SendToBehaviours("OnTransformChildrenChanged");
            if (!(parent is null)) parent.gameObject.SendToBehaviours("OnTransformChildrenChanged");
        }

        /// <summary>Re-parents without messages (used while building clones).</summary>
        internal void AttachSilently(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
            m_localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Takes over another transform's place (a Transform replaced by a RectTransform).</summary>
        internal void CopyFrom(Transform other)
        {
            m_localPosition = other.m_localPosition;
            m_localRotation = other.m_localRotation;
            m_localScale = other.m_localScale;
            m_parent = other.m_parent;
            if (!(m_parent is null)) m_parent.m_children[m_parent.m_children.IndexOf(other)] = this;
            foreach (Transform child in other.m_children) { child.m_parent = this; m_children.Add(child); }
            other.m_children.Clear();
            other.m_destroyed = true;
        }
    }
}
