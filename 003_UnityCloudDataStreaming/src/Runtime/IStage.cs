using System;
using System.Threading.Tasks;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Contract for a stage that streams models into the scene, exposing streaming state,
    /// transform, observers, models, raycasts and bounds. Implementers get a throwing default for
    /// InstanceModifiers, so only the other members must be provided.
    /// </summary>
    public interface IStage
    {
        /// <summary>
        /// An event which indicates changes to the streaming state.
        /// </summary>
        public IObservableEvent<StreamingState> StreamingStateChanged { get; }
        
        /// <summary>
        /// The “Model Transform” <see cref="ITransformValuesAccessor"/>.
        /// </summary>
        /// <remarks>
        /// Defines the internal position, rotation, and scale for your model streamed by Data Streaming Package.
        /// </remarks>
        public ITransformValuesAccessor Transform { get; }

        /// <summary>
        /// Hook into user defined observers.
        /// </summary>
        public IStageObserverCollection Observers { get; }

        /// <summary>
        /// The collection of models streamed in this stage.
        /// </summary>
        public IModelCollection Models { get; }

        /// <summary>
        /// Instance updater layer to modify the appearance of individual model instances. 
        /// </summary>
        /// <remarks>
        /// The default implementation throws <see cref="NotSupportedException"/>.
        /// </remarks>
        public IInstanceModifierCollection InstanceModifiers => throw new NotSupportedException();

        /// <summary>
        /// Asynchronously performs a raycast operation on the 3D scene and returns information about the
        /// first instance or geometry that intersects a given ray.
        /// </summary>
        /// <param name="ray">The ray to be cast into the 3D scene.</param>
        /// <param name="maxDistance">The maximum distance the ray should be cast. This will be clamped by the camera's
        /// maximum drawing distance.</param>
        /// <returns>A task that, when resolved, either returns an instance of
        /// <see cref="RaycastResult"/>, representing the intersection data, or null if no instance
        /// or geometry was intersected along the ray.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown when it is not possible to intersect because GPU Instancing is disabled.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the object or underlying native structures have been disposed.
        /// </exception>
        public Task<RaycastResult> RaycastAsync(Ray ray, float maxDistance);
        
        /// <summary>
        /// Asynchronously performs a raycast operation on the 3D scene with specific options and returns information about the
        /// first instance or geometry that intersects a given ray.
        /// </summary>
        /// <param name="ray">The ray to be cast into the 3D scene.</param>
        /// <param name="maxDistance">The maximum distance the ray should be cast. This will be clamped by the camera's
        /// maximum drawing distance.</param>
        /// <param name="options">Specific options around how the raycast should operate.</param>
        /// <returns>A task that, when resolved, either returns an instance of
        /// <see cref="RaycastResult"/>, representing the intersection data, or null if no instance
        /// or geometry was intersected along the ray.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown when it is not possible to intersect because GPU Instancing is disabled.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the object or underlying native structures have been disposed.
        /// </exception>
        public Task<RaycastResult> RaycastAsync(Ray ray, float maxDistance, RaycastOptions options);
        
        /// <summary>
        /// Asynchronously performs raycast operation on the 3D scene and returns information about the
        /// first instance or geometry that intersects a given ray.
        /// </summary>
        /// <param name="ray">The ray to be cast into the 3D scene.</param>
        /// <param name="maxDistance">The maximum distance the ray should be cast. This will be clamped by the camera's
        /// maximum drawing distance.</param>
        /// <returns>A task that, when resolved, either returns an instance of
        /// <see cref="RaycastResult"/>, representing the intersection data, or null if no instance
        /// or geometry was intersected along the ray.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown when it is not possible to intersect because GPU Instancing is disabled.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the object or underlying native structures have been disposed.
        /// </exception>
        public Task<RaycastResult> RaycastAsync(DoubleRay ray, float maxDistance);

        /// <summary>
        /// Asynchronously performs raycast operation on the 3D scene with specific options and returns information about the
        /// first instance or geometry that intersects a given ray.
        /// </summary>
        /// <param name="ray">The ray to be cast into the 3D scene.</param>
        /// <param name="maxDistance">The maximum distance the ray should be cast. This will be clamped by the camera's
        /// maximum drawing distance.</param>
        /// <param name="options">Specific options around how the raycast should operate.</param>
        /// <returns>A task that, when resolved, either returns an instance of
        /// <see cref="RaycastResult"/>, representing the intersection data, or null if no instance
        /// or geometry was intersected along the ray.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown when it is not possible to intersect because GPU Instancing is disabled.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the object or underlying native structures have been disposed.
        /// </exception>
        public Task<RaycastResult> RaycastAsync(DoubleRay ray, float maxDistance, RaycastOptions options);


        /// <summary>
        /// Waits until the stage is loaded. The stage is not considered as loaded unless the CoverageProvider is receiving instances through the request in view.
        /// </summary>
        /// <returns>A task that when resolved, the stage will be loaded.</returns>
        Task WaitUntilLoadedAsync();

        /// <summary>
        /// Gets the world bounds of stage. These bounds are static and based on the RootReference internal bounds. Internally these bounds are defined under
        /// the root.json in the scene.
        /// </summary>
        /// <returns>A task that when resolved, world bounds will be returned.</returns>
        Task<DoubleBounds> GetWorldBoundsAsync();
        
        /// <summary>
        /// Gets the world bounds of model streamer. These bounds are static and based on the RootReference internal bounds. Internally these bounds are defined under
        /// the root.json in the scene.
        /// </summary>
        /// <returns>A task that when resolved, world bounds will be returned.</returns>
        DoubleBounds GetWorldBounds();
    }
}
