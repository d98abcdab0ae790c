/*
 * Declares the contract for a disposable renderer node and an enum of presenter object kinds
 * (empty, mesh or light). A renderer holds a mesh, materials, metadata, a double-precision 4x4
 * transform and a layer. It also keeps a list of child renderers under a Unity Transform parent.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    internal interface IStreamingRenderer : IDisposable
    {
        bool Enabled { get; set; }
        string Name { set; }
        List<IStreamingRenderer> Children { get; }

        /// <summary>
        /// Materials has no setter, so materials are changed only through this method, which takes
        /// a whole array.
        /// </summary>
        void SetMaterials(IStreamingMaterial[] materials);
        IStreamingMaterial[] Materials { get; }
        Mesh? Mesh { get; set; }
        StreamingMetadata Metadata { get; set; }
        Transform Parent { get; set; }
        double4x4 Transform { get; set; }
        int UnityLayer { get; set; }

        void AddChild(IStreamingRenderer child);
        void RemoveChild(IStreamingRenderer child);
        void ClearChildren();
    }
    
    internal enum PresenterObjectType
    {
        Empty,
        Mesh,
        Light
    }
}
