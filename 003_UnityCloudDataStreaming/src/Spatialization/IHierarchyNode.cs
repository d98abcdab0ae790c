using System;
using System.Collections.Generic;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// One node of a hierarchy as a loader read it, before it is added to the bounding volume
    /// hierarchy. Transforms are in the source's axes; ToUnityFromSource and ToSourceFromUnity move
    /// a matrix between those axes and the scene's.
    /// </summary>
    interface IHierarchyNode
    {
        /// <summary>
        /// The node's bounds placed by a transform that already maps the source's axes to the
        /// scene's.
        /// </summary>
        DoubleBounds GetBoundingVolume(double4x4 transform);
        IEnumerable<IHierarchyNode> GetChildren();
        float GetGeometricError();

        /// <summary>
        /// The node's own refinement, or the inherited one when it sets none.
        /// </summary>
        RefinementMode GetRefinement(RefinementMode inherited);

        /// <summary>
        /// The node's transform relative to its parent, identity when it has none.
        /// </summary>
        double4x4 GetTransform();

        /// <summary>
        /// The node's content, resolved against the base URI.
        /// </summary>
        IEnumerable<Uri> GetUris(Uri baseUri);

        double4x4 ToUnityFromSource(double4x4 matrix);
        double4x4 ToSourceFromUnity(double4x4 matrix);
    }
}
