using UnityEngine;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Utilities to configure and create various stage observers.
    /// </summary>
    public static class StageObserverFactory
    {
        /// <summary>
        /// Default screen space error value.
        /// </summary>
        public const float DefaultScreenSpaceError = 4f;

        /// <summary>
        /// Creates a camera observer used to observe geometric error of streaming tiles.
        /// </summary>
        /// <param name="camera">The camera to use for frustum culling and LoD computation.</param>
        /// <param name="screenSpaceError">The maximum geometric error, in pixels, displayed by the camera. Must be a positive value.</param>
        /// <exception cref="ArgumentNullException">Thrown when camera is a null instance.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when screenSpaceError is not a positive value.</exception>
        public static ICameraObserver CreateCameraObserver(Camera camera, float screenSpaceError)
        {
            // The Unity-aware null check also rejects a destroyed camera.
            Validate.IsNotNullUnity(camera, nameof(camera));
            // Zero is rejected as well, since the error must be strictly greater than 0.
            Validate.IsGreater(screenSpaceError, 0, nameof(screenSpaceError));

            return new CameraObserver(camera, screenSpaceError);
        }

        /// <summary>
        /// Creates a camera observer used to observe geometric error of streaming tiles.
        /// </summary>
        /// <param name="camera">The camera to use for frustum culling and LoD computation.</param>
        /// <exception cref="ArgumentNullException">Thrown when camera is a null instance.</exception>
        public static ICameraObserver CreateCameraObserver(Camera camera)
        {
            // Uses DefaultScreenSpaceError, which is 4 pixels.
            return CreateCameraObserver(camera, DefaultScreenSpaceError);
        }
    }
}
