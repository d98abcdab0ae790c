/*
 * Describes one node to render or to group others under. The mesh constructor marks the node
 * renderable and wraps each material. The transform-only constructor leaves the mesh and materials
 * null. Nodes form a tree through AddChild. Metadata is created lazily or replaced wholesale.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class RenderObjectData
    {
        StreamingMetadata m_Metadata;

        public RenderObjectData(ModelStreamId modelId, double4x4 transform, Mesh mesh,
            IStreamingMaterial[] materials)
        {
            Transform = transform;
            Mesh = mesh;
            ModelId = modelId;
            // The wrapper array has one entry per material, in the same order. A null materials
            // array throws here.
            Materials = new StreamingMaterialWrapper[materials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                Materials[i] = new StreamingMaterialWrapper(materials[i]);
            }

            IsRenderable = true;
        }

        public RenderObjectData(ModelStreamId modelId, double4x4 transform)
        {
            ModelId = modelId;
            Transform = transform;
            IsRenderable = false;
            Mesh = null;
            Materials = null;
        }

        public string Name { get; set; }
        /// <summary>
        /// Falls back to 0 when no geometric error is stored. Reading it creates empty metadata as
        /// a side effect.
        /// </summary>
        public float GeometricError => Metadata != null && Metadata.TryGetGeometricError(out var geometricError) ? geometricError : 0f;
        public StreamingMetadata Metadata => m_Metadata ??= new StreamingMetadata();
        /// <summary>
        /// Stays null until the first AddChild, so callers must check for null before iterating.
        /// </summary>
        public List<RenderObjectData> Children { get; private set; }

        public double4x4 Transform { get; set; }
        public bool IsRenderable { get; }
        public ModelStreamId ModelId { get; }
        public Mesh Mesh { get; }
        public StreamingMaterialWrapper[] Materials { get; }
        public UnityIdData UnityIdData { get; set; }

        public void AddChild(RenderObjectData child)
        {
            Children ??= new List<RenderObjectData>();
            Children.Add(child);
        }

        public void SetMetadata(IEnumerable<KeyValuePair<string, object>> metadata)
        {
            // Replaces any earlier metadata, including values set through Metadata.
            m_Metadata = new StreamingMetadata(metadata);
        }
    }
}
