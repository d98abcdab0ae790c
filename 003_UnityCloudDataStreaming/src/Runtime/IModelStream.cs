using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Provider;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Represent a 3d model. This is like a meta description of a 3d model.
    /// </summary>
    public interface IModelStream
    {
        /// <summary>
        /// This <see cref="ModelStream"/> identifier.
        /// </summary>
        ModelStreamId Id { get; }
        
        /// <summary>
        /// An accessor to affect the geometry transform .
        /// </summary>
        ITransformValuesAccessor Transform { get; }
        
        /// <summary>
        /// Gives access to the visibility accessor of this model stream.
        /// </summary>
        IModelVisibilityAccessor Visibility { get; }

        /// <summary>
        /// Used to load a specific part of a model, defined by a <see cref="GeometryPayload"/>. Each model is associated to an array of geometry definition that points to its data.
        /// </summary>
        /// <param name="geometryPayload">The geometry descriptor to load</param>
        /// <param name="cancellationToken">A way to cancel this async task.</param>
        /// <returns>The <see cref="GeometryObject"/> created.</returns>
        Task<GeometryObject> LoadGeometryAsync(GeometryPayload geometryPayload, CancellationToken cancellationToken);
    }
}
