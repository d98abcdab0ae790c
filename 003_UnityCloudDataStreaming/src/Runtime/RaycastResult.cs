using Unity.Cloud.Common;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// The result of a raycast operation on the 3D scene.
    /// </summary>
    public readonly struct RaycastResult
    {
        /// <summary>
        /// Sentinel for "no hit": the ids are None and every numeric field is NaN, so both
        /// HasInstance and HasIntersected report false for it.
        /// </summary>
        public static readonly RaycastResult Invalid = new RaycastResult(
            ModelStreamId.None,
            InstanceId.None,
            double.NaN,
            new double3(double.NaN, double.NaN, double.NaN),
            new float3(float.NaN, float.NaN, float.NaN));

        /// <summary>
        /// Stream of the hit instance; None when no model was hit.
        /// </summary>
        public readonly ModelStreamId ModelId;
        /// <summary>
        /// Hit instance; None means the ray met geometry without an instance, which HasInstance
        /// reports.
        /// </summary>
        public readonly InstanceId InstanceId;
        /// <summary>
        /// Distance along the ray to the hit point; NaN when nothing was intersected.
        /// </summary>
        public readonly double Distance;
        /// <summary>
        /// World-space hit point in double precision, so large coordinates keep their accuracy; NaN
        /// components mean no hit.
        /// </summary>
        public readonly double3 Point;
        /// <summary>
        /// Surface normal at the hit point in single precision; NaN components mean no hit.
        /// </summary>
        public readonly float3 Normal;

        /// <summary>
        /// True if an instance was hit.
        /// </summary>
        public bool HasInstance => InstanceId != InstanceId.None;

        /// <summary>
        /// True if the ray intersected geometry.
        /// </summary>
        public bool HasIntersected =>
            !double.IsNaN(Distance)
            && !double.IsNaN(Point.x) && !double.IsNaN(Point.y) && !double.IsNaN(Point.z)
            && !float.IsNaN(Normal.x) && !float.IsNaN(Normal.y) && !float.IsNaN(Normal.z);

        /// <summary>
        /// Only built inside the library, so callers receive results from raycasts or use Invalid
        /// instead of making their own.
        /// </summary>
        internal RaycastResult(ModelStreamId modelId, InstanceId instanceId, double distance, double3 point, float3 normal)
        {
            ModelId = modelId;
            InstanceId = instanceId;
            Distance = distance;
            Point = point;
            Normal = normal;
        }
    }
}
