/*
 * A disposable pickable object. It exposes its model ID, ID data, mesh, world matrix, index
 * material and normal material, and can switch its index mask on or off.
 */
using System;
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Picking
{
    interface IPickable : IDisposable
    {
        ModelStreamId GetModelId();
        UnityIdData GetUnityIdData();
        Mesh GetMesh();
        Matrix4x4 GetWorldFromLocalMatrix();
        Material GetIndexMaterial();
        Material GetNormalMaterial();
        void EnableIndexMask(bool enabled);
    }
}
