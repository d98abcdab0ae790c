// Stand-in for part of the Unity engine: colliders (BoxCollider) and Physics.Raycast against them. No simulation.
using System;

namespace UnityEngine
{
    /// <summary>A shape that raycasts hit; a disabled one, or one on an inactive GameObject, is skipped.</summary>
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box enclosing the shape.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>Where <paramref name="ray"/> first meets the shape within <paramref name="maxDistance"/>, if it does.</summary>
        internal abstract bool Intersect(Ray ray, float maxDistance, out RaycastHit hit);

        internal bool IsLive => enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>A box of <see cref="size"/> around <see cref="center"/> in the GameObject's local space (turned and scaled with it).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// This stub computes the box from the transform whatever the collider's state, while Unity
        /// returns an empty box for a disabled collider or an inactive GameObject.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                var matrix = transform.localToWorldMatrix;
                var half = size * 0.5f;
                var result = new Bounds(matrix.MultiplyPoint3x4(center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    result.Encapsulate(matrix.MultiplyPoint3x4(corner));
                }

                return result;
            }
        }

        /// <summary>Slab test in the box's local space; the hit point and distance are in world space.</summary>
        internal override bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            var origin = toLocal.MultiplyPoint3x4(ray.origin);
            var direction = toLocal.MultiplyVector(ray.direction);
            var min = center - size * 0.5f;
            var max = center + size * 0.5f;
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            var enterAxis = -1;
            for (var axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-12)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis])
                    {
                        return false;
                    }

                    continue;
                }

                double t1 = (min[axis] - origin[axis]) / direction[axis];
                double t2 = (max[axis] - origin[axis]) / direction[axis];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }

                if (t1 > tMin)
                {
                    tMin = t1;
                    enterAxis = axis;
                }

                tMax = Math.Min(tMax, t2);
            }

            // A ray starting inside the box does not hit it, as in the engine.
            if (tMax < tMin || tMin < 0 || enterAxis < 0)
            {
                return false;
            }

            var localPoint = origin + direction * (float)tMin;
            var point = transform.localToWorldMatrix.MultiplyPoint3x4(localPoint);
            var distance = (point - ray.origin).magnitude;
            if (distance > maxDistance)
            {
                return false;
            }

            var localNormal = Vector3.zero;
            localNormal[enterAxis] = direction[enterAxis] > 0 ? -1f : 1f;
            hit = new RaycastHit(this, point, transform.localToWorldMatrix.MultiplyVector(localNormal).normalized, distance);
            return true;
        }
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }

        public Vector3 point { get; }

        public Vector3 normal { get; }

        public float distance { get; }

        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Raycasts against every live collider in the scene; the nearest hit wins.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);

        /// <summary>
        /// Each live collider is tested against its transform as it stands at the call, while Unity
        /// queries its physics scene, which by default takes up moved transforms only at the next
        /// simulation step or at Physics.SyncTransforms.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            var found = false;
            foreach (var go in GameObject.All)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }

                foreach (var collider in go.GetComponents<Collider>())
                {
                    if (collider.IsLive && collider.Intersect(ray, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance))
                    {
                        hitInfo = hit;
                        found = true;
                    }
                }
            }

            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray, out _, maxDistance, layerMask);
    }
}
