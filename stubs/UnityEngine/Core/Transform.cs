// Stand-in for part of the Unity engine: Transform (parent and children, local and world position, rotation, scale and matrices) and Space.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Position, rotation and scale of a GameObject relative to its parent. World values are
    /// derived from the chain of parents: localToWorldMatrix = parent.localToWorldMatrix * TRS(local).
    /// Enumerating a Transform yields its direct children.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;
        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        internal static Transform CreateForGameObject() => new Transform();

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; MarkChanged(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; MarkChanged(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; MarkChanged(); } }

        /// <summary>Set whenever this transform or a parent moves, turns, scales or is re-parented; scripts clear it.</summary>
        public bool hasChanged { get; set; } = true;

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).normalized;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>World scale read off the world matrix along this transform's own axes (exact without skew).</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent == null)
                {
                    return m_LocalScale;
                }

                var m = localToWorldMatrix;
                var inverseRotation = Quaternion.Inverse(rotation);
                var x = inverseRotation * (Vector3)m.GetColumn(0);
                var y = inverseRotation * (Vector3)m.GetColumn(1);
                var z = inverseRotation * (Vector3)m.GetColumn(2);
                return new Vector3(x.x, y.y, z.z);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_Parent != null)
                {
                    t = t.m_Parent;
                }

                return t;
            }
        }

        public int childCount => m_Children.Count;

        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException in this stub,
        /// whereas Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        /// <summary>Child by name, or by a path of names separated by '/'; null when none.</summary>
        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// Moves this transform under <paramref name="parent"/> (null for a root). With
        /// worldPositionStays the world position, rotation and scale are kept, otherwise the local ones.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent)
            {
                return;
            }

            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot become a child of itself or of its own children.");
                return;
            }

            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;

            DetachFromParent();
            if (parent != null)
            {
                AttachTo(parent);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            MarkChanged();
            gameObject?.RefreshActivation();
        }

        void MarkChanged()
        {
            hasChanged = true;
            foreach (var child in m_Children)
            {
                child.MarkChanged();
            }
        }

        static float Divide(float a, float b) => b == 0 ? 0 : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var delta = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = m_LocalRotation * delta;
            }
            else
            {
                rotation = delta * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        /// <summary>Rotates a direction into world space (scale does not apply).</summary>
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>
        /// Enumerates a copy of the child list taken when enumeration starts, so children added,
        /// removed or re-parented while looping are not seen; Unity's enumerator instead reads the
        /// live child list by index at each step.
        /// </summary>
        public IEnumerator GetEnumerator() => ChildrenSnapshot().GetEnumerator();

        internal List<Transform> ChildrenSnapshot() => new List<Transform>(m_Children);

        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        internal void AttachTo(Transform parent)
        {
            m_Parent = parent;
            parent.m_Children.Add(this);
        }

        internal void CopyLocalFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
        }
    }
}
