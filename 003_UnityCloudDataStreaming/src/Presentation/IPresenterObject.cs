/*
 * A presenter node with renderable state (mesh, materials, metadata and ID data), an active flag
 * and explicit destruction.
 */
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.Cloud.DataStreaming.Presentation
{
    interface IPresenterObject : IPresenterNode
    {
        void Destroy();
        void SetActive(bool active);

        bool IsActive { get; }
        IStreamingMaterial[] Materials { get; set; }
        Mesh Mesh { get; set; }
        Decoding.StreamingMetadata Metadata { get; set; }
        Decoding.UnityIdData UnityIdData { get; set; }
    }
}
