using System;
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Generic retained graphical object. The game object can be used to represent either a mesh or group of renderers
    /// </summary>
    internal sealed class GONodeRenderer : GOBaseRenderer
    {
        /// <summary>
        /// Used for empty group nodes. Mesh and material calls are accepted and have no effect.
        /// </summary>
        public override int UnityLayer
        {
            get => m_GameObject.layer;
            set => m_GameObject.layer = value;
        }

        public override Mesh Mesh
        {
            get => null;
            set {}
        }

        /// <summary>
        /// Returns an empty array, never null, so callers can iterate it without a check.
        /// </summary>
        public override IStreamingMaterial[] Materials => Array.Empty<IStreamingMaterial>();

        public override void SetMaterials(IStreamingMaterial[] materials)
        {}
    }
}
