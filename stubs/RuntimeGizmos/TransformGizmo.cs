// Stand-in for the runtime transform gizmo: a component holding its target, transform type, space and snap settings. Nothing is drawn or dragged.
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeGizmos
{
    public enum TransformType
    {
        Move = 0,
        Rotate = 1,
        Scale = 2,
    }

    public enum TransformSpace
    {
        Global = 0,
        Local = 1,
    }

    /// <summary>
    /// The move/rotate/scale handles around the selected object. The stand-in draws no handles and
    /// no pointer drags them, so <see cref="isTransforming"/> stays false; it keeps the settings
    /// the program makes: the target, the kind of transform, the space and the snap steps.
    /// </summary>
    public class TransformGizmo : MonoBehaviour
    {
        readonly List<Transform> m_Targets = new List<Transform>();

        public TransformType transformType { get; private set; } = TransformType.Move;

        public TransformSpace space = TransformSpace.Global;

        /// <summary>When true, moves, turns and scales snap to the steps below.</summary>
        public bool snapOverride;

        public float movementSnap = 0.25f;

        public float rotationSnap = 15f;

        /// <summary>True while the user drags a handle (never, in the stand-in).</summary>
        public bool isTransforming { get; private set; }

        /// <summary>The object the handles are on, or null.</summary>
        public Transform mainTargetRoot => m_Targets.Count > 0 ? m_Targets[0] : null;

        public void SetType(TransformType type) => transformType = type;

        /// <summary>Puts the handles on <paramref name="target"/> alone; null removes them.</summary>
        public void SetOverrideTarget(Transform target)
        {
            m_Targets.Clear();
            if (target != null)
            {
                m_Targets.Add(target);
            }
        }
    }
}
