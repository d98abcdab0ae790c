using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// The CameraUtility class provides utility methods for setting the view and clip plane of a camera.
    /// </summary>
    public sealed class CameraUtility
    {
        /// <summary>
        /// The object takes up 90% of the view by default, leaving a margin at the edges.
        /// </summary>
        private const float k_DefaultFillRatio = 0.9f;
        /// <summary>
        /// Default pitch in degrees, so the camera looks down at the object.
        /// </summary>
        private const float k_DefaultPitch = 20f;
        /// <summary>
        /// A near-to-far ratio of about 3333, so a 1000-unit far plane gives a near plane of about
        /// 0.3.
        /// </summary>
        private const float k_DefaultNearToFarRatio = 1f / 0.0003f;

        /// <summary>
        /// Clip-plane floors and ceiling keep the planes positive, and keep the far plane finite
        /// for huge bounds.
        /// </summary>
        private const float k_MinFarClipPlane = 0.02f;
        private const float k_MinNearClipPlane = 0.01f;
        private const float k_MaxFarClipPlane = 2e5f;

        private readonly Camera m_Camera;
        private readonly Transform m_CamTransform;
        /// <summary>
        /// Reused buffer for the eight bounds corners, so SetClipPlane does not allocate on each
        /// call.
        /// </summary>
        private readonly double3[] m_CachedPoints = new double3[8];

        /// <param name="camera">The camera.</param>
        public CameraUtility(Camera camera)
        {
            // Unity null check, which also catches a camera that has been destroyed.
            Validate.IsNotNullUnity(camera, nameof(camera));
            m_Camera = camera;
            m_CamTransform = camera.transform;
        }

        /// <summary>
        /// Sets the view of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        public void SetView(Bounds bounds) => SetView((DoubleBounds) bounds);

        /// <summary>
        /// Sets the view of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        public void SetView(DoubleBounds bounds) => SetView(bounds, k_DefaultFillRatio, k_DefaultPitch);

        /// <summary>
        /// Sets the view of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        /// <param name="fillRatio">The ratio of the field of view that the object should take up.</param>
        /// <param name="pitch">The look direction from above.</param>
        public void SetView(Bounds bounds, float fillRatio, float pitch) => SetView((DoubleBounds) bounds, fillRatio, pitch);

        /// <summary>
        /// Sets the view of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        /// <param name="fillRatio">The ratio of the field of view that the object should take up.</param>
        /// <param name="pitch">The look direction from above.</param>
        public void SetView(DoubleBounds bounds, float fillRatio, float pitch)
        {
            // Only the x extent is checked here, broadcast to all three axes.
            Validate.IsGreaterOrEqual((double3) bounds.Extents.x, double3.zero, nameof(bounds));
            // A fill ratio of 0.1 to 1; smaller values would push the camera very far away.
            Validate.IsBetweenOrEqual((double) fillRatio, 0.1, 1d, nameof(fillRatio));
            ValidateState(m_Camera);

            // Yaw and roll are always zero, so the camera faces world +Z and is tilted down by the
            // pitch.
            var quaternion = Quaternion.Euler(new Vector3(pitch, 0, 0));
            var direction = math.mul(quaternion, new float3(0, 0, 1));
            var m = Matrix4x4.TRS(Vector3.zero, quaternion, Vector3.one);

            // Bounds are rotated into camera orientation first, so the fit uses their extents as
            // the tilted camera sees them.
            var distance = GetDistanceFromCenterToFit(DoubleBounds.Transform3x4(bounds, m.ToDouble4x4()), fillRatio, m_Camera.fieldOfView, m_Camera.aspect);
            // Backs off from the bounds center against the view direction by the fit distance.
            var position = bounds.Center - distance * (double3) direction;

            m_CamTransform.SetPositionAndRotation(position.ToVector3(), quaternion);
        }

        /// <summary>
        /// Sets the clip plane of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        public void SetClipPlane(Bounds bounds) => SetClipPlane((DoubleBounds) bounds);

        /// <summary>
        /// Sets the clip plane of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        public void SetClipPlane(DoubleBounds bounds) => SetClipPlane(bounds, k_DefaultNearToFarRatio);

        /// <summary>
        /// Sets the clip plane of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        /// <param name="nearToFarRatio">The ratio of the distance between the near and far clip plane.</param>
        public void SetClipPlane(Bounds bounds, float nearToFarRatio) => SetClipPlane((DoubleBounds) bounds, nearToFarRatio);

        /// <summary>
        /// Sets the clip plane of the camera.
        /// </summary>
        /// <param name="bounds">The bounds of the object that should be encompassed.</param>
        /// <param name="nearToFarRatio">The ratio of the distance between the near and far clip plane.</param>
        public void SetClipPlane(DoubleBounds bounds, float nearToFarRatio)
        {
            // Unlike SetView, every axis of the extents is validated here.
            Validate.IsGreaterOrEqual(bounds.Extents, double3.zero, nameof(bounds));
            // The ratio must exceed 1 so the near plane lies in front of the far plane.
            Validate.IsGreater(nearToFarRatio, 1f, nameof(nearToFarRatio));
            ValidateState(m_Camera);

            // The farthest corner from the current camera position sets the far plane, so call
            // this after the camera has been positioned.
            MiscUtility.CalculateCorners(bounds, m_CachedPoints);
            double lengthSq = 0;
            foreach (var corner in m_CachedPoints)
            {
                // Squared lengths avoid one square root per corner; a single root is taken after
                // the loop.
                var diff = math.lengthsq(corner - m_CamTransform.position.ToDouble3());
                lengthSq = math.max(lengthSq, diff);
            }

            // Example: a farthest corner at 500 with the default ratio gives far 500 and near
            // about 0.15.
            var farClip = math.clamp(math.sqrt(lengthSq), k_MinFarClipPlane, k_MaxFarClipPlane);
            // The near plane never drops below 0.01, even when far divided by the ratio would be
            // smaller.
            var nearClip = math.max(farClip / nearToFarRatio, k_MinNearClipPlane);

            m_Camera.farClipPlane = (float) farClip;
            m_Camera.nearClipPlane = (float) nearClip;
        }

        /// <summary>
        /// Takes whichever of the horizontal and vertical fits needs the larger distance, so both
        /// axes fit on screen.
        /// </summary>
        private static double GetDistanceFromCenterToFit(DoubleBounds bb, double fillRatio, float fovY, float aspectRatio)
        {
            var fovX = GetHorizontalFov(fovY, aspectRatio);

            var dx = GetDistanceFromCenter(bb, bb.Extents.x, fovX, fillRatio);
            var dy = GetDistanceFromCenter(bb, bb.Extents.y, fovY, fillRatio);

            return math.max(dx, dy);
        }

        /// <summary>
        /// Derives the horizontal FOV from the vertical one: 60 degrees at an aspect of 16:9 gives
        /// about 91.5 degrees.
        /// </summary>
        private static float GetHorizontalFov(float fovY, float aspectRatio)
        {
            var tan = Mathf.Tan(Mathf.Deg2Rad * (fovY / 2));
            return Mathf.Rad2Deg * Mathf.Atan(tan * aspectRatio) * 2;
        }

        /// <summary>
        /// Solves half-extent / tan(fov/2) for the distance to the front face, divides it by the
        /// fill ratio to add a margin, and adds the half-depth (center.z minus min.z) so the
        /// distance is measured from the center.
        /// </summary>
        private static double GetDistanceFromCenter(DoubleBounds bb, double opposite, float fov, double fillRatio)
        {
            var c = bb.Center;
            var angle = fov / 2;
            var tan = Mathf.Tan(Mathf.Deg2Rad * angle);
            var adjacent = opposite / tan;
            return (c.z - bb.Min.z) + adjacent / fillRatio;
        }

        private static void ValidateState(Camera camera)
        {
            // Physical cameras derive FOV from sensor settings, which this math does not model, so
            // they are rejected.
            if (camera.usePhysicalProperties)
            {
                ThrowHelper.ThrowInvalidOperationException("CameraUtility does not support physical camera.");
            }
        }
    }
}
