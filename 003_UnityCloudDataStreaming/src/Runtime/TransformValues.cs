/*
 * Holds a double-precision position, a rotation and a single scale factor, and builds them from a
 * Unity Transform in world or local space.
 */
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Position, rotation and uniform scale of a streamed element.
    /// </summary>
    public struct TransformValues
    {
        internal static TransformValues Identity => new TransformValues(double3.zero, quaternion.identity, 1f);

        public double3 Position { get; set; }

        public quaternion Rotation { get; set; }

        public float Scale { get; set; }

        public TransformValues(double3 position, quaternion rotation, float scale)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }

        public static TransformValues FromTransform(Transform transform)
        {
            // Uses world position and rotation; only lossyScale.x is kept, so a scale of (2, 3, 4)
            // gives a Scale of 2.
            return new TransformValues(transform.position.ToDouble3(), transform.rotation, transform.lossyScale.x);
        }

        internal static TransformValues FromLocalTransform(Transform transform)
        {
            // Same as FromTransform but with values relative to the parent, again keeping only the
            // x component of the local scale.
            return new TransformValues(transform.localPosition.ToDouble3(), transform.localRotation, transform.localScale.x);
        }
    }
}
