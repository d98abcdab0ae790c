using System;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Observes the stage through a camera: the error specification of some bounds is the geometric error, in world
    /// units, that shows as <see cref="ScreenSpaceError"/> pixels at the bounds' nearest point. Bounds outside the
    /// camera's view tolerate any error.
    /// </summary>
    internal sealed class CameraObserver : ICameraObserver
    {
        readonly Camera m_Camera;

        public float ScreenSpaceError { get; set; }

        public CameraObserver(Camera camera, float screenSpaceError)
        {
            m_Camera = camera;
            ScreenSpaceError = screenSpaceError;
        }

        public float GetErrorSpecification(ObserverInputData data)
        {
            var bounds = data.Bounds;
            if (!IsInView(bounds))
                return float.PositiveInfinity;

            var position = m_Camera.transform.position.ToDouble3();
            var nearest = math.max(bounds.Min, math.min(position, bounds.Max));
            var distance = math.length(position - nearest);
            var pixelSize = 2 * distance * Math.Tan(m_Camera.fieldOfView * Math.PI / 360) / m_Camera.pixelHeight;
            return (float)(pixelSize * ScreenSpaceError);
        }

        /// <summary>
        /// False when all eight corners are outside one plane of the view frustum, in clip space.
        /// </summary>
        bool IsInView(DoubleBounds bounds)
        {
            var viewProjection = math.mul(m_Camera.projectionMatrix.ToDouble4x4(), m_Camera.worldToCameraMatrix.ToDouble4x4());
            Span<int> outside = stackalloc int[6];
            for (var i = 0; i < 8; i++)
            {
                var corner = new double3((i & 1) == 0 ? bounds.Min.x : bounds.Max.x, (i & 2) == 0 ? bounds.Min.y : bounds.Max.y, (i & 4) == 0 ? bounds.Min.z : bounds.Max.z);
                var clip = math.mul(viewProjection, new double4(corner, 1));
                if (clip.x + clip.w < 0) outside[0]++;
                if (clip.w - clip.x < 0) outside[1]++;
                if (clip.y + clip.w < 0) outside[2]++;
                if (clip.w - clip.y < 0) outside[3]++;
                if (clip.z + clip.w < 0) outside[4]++;
                if (clip.w - clip.z < 0) outside[5]++;
            }

            foreach (var count in outside)
            {
                if (count == 8)
                    return false;
            }

            return true;
        }
    }
}
