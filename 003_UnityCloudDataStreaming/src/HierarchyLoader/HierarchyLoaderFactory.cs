using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.HierarchyLoader
{
    static class HierarchyLoaderFactory
    {
        /// <summary>
        /// The top node of a model: its only content is the model's tileset, which is read and
        /// attached below it when the node loads.
        /// </summary>
        public static IHierarchyNode CreateNode(Uri uri)
        {
            return new TilesetNode(uri);
        }

        /// <summary>
        /// Has no bounds, children or transform of its own, and is already in the scene's axes.
        /// Its geometric error is the largest there is, so it ranks before every tile.
        /// </summary>
        sealed class TilesetNode : IHierarchyNode
        {
            readonly Uri m_Uri;

            public TilesetNode(Uri uri)
            {
                m_Uri = uri;
            }

            public DoubleBounds GetBoundingVolume(double4x4 transform)
            {
                return DoubleBounds.Empty;
            }

            public IEnumerable<IHierarchyNode> GetChildren()
            {
                return Array.Empty<IHierarchyNode>();
            }

            public float GetGeometricError()
            {
                return float.MaxValue;
            }

            public RefinementMode GetRefinement(RefinementMode inherited)
            {
                return inherited;
            }

            public double4x4 GetTransform()
            {
                return double4x4.identity;
            }

            /// <summary>
            /// The tileset's URI as given, relative or not; the base URI is derived from it.
            /// </summary>
            public IEnumerable<Uri> GetUris(Uri baseUri)
            {
                return new[] { m_Uri };
            }

            public double4x4 ToUnityFromSource(double4x4 matrix)
            {
                return matrix;
            }

            public double4x4 ToSourceFromUnity(double4x4 matrix)
            {
                return matrix;
            }
        }
    }
}
