/*
 * Converts decoded MeshData into a Unity Mesh. It allocates one writable mesh-data slot and sizes
 * the vertex and index buffers from the layout and counts. It byte-copies the raw vertex and index
 * arrays into those buffers and declares a single triangle submesh over every index. It then
 * applies the data to a new Mesh and recomputes the bounds, and recomputes normals only when the
 * layout has none.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace Unity.Cloud.DataStreaming.Decoding
{
    static class MeshDataUtil
    {
        /// <summary>
        /// Scans the vertex layout for a Normal attribute, and an empty layout returns false.
        /// </summary>
        static bool MeshHasNormals(MeshData meshData)
        {
            foreach (var attribute in meshData.VertexAttributes)
            {
                if (attribute.attribute == VertexAttribute.Normal)
                {
                    return true;
                }
            }

            return false;
        }

        public static Mesh ToUnityMesh(string name, MeshData meshData)
        {
            var dataArray = Mesh.AllocateWritableMeshData(1);
            var data = dataArray[0];
            // This is checked up front so that missing normals can be generated once the data has
            // been applied.
            var hasNormals = MeshHasNormals(meshData);
            data.SetVertexBufferParams(meshData.VertexCount, meshData.VertexAttributes);
            unsafe
            {
                fixed (byte* dataPtr = meshData.VertexData)
                {
                    var buffer = data.GetVertexData<byte>();
                    // Copies VertexData.Length bytes and assumes the buffer sized above is at
                    // least that large, which requires VertexData to hold exactly VertexCount
                    // vertices in the given layout.
                    Buffer.MemoryCopy(dataPtr, Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(buffer), meshData.VertexData.Length, meshData.VertexData.Length);
                }
            }

            data.SetIndexBufferParams(meshData.IndexCount, meshData.IndexFormat);
            unsafe
            {
                fixed (byte* indexDataPtr = meshData.IndexData)
                {
                    var buffer = data.GetIndexData<byte>();
                    Buffer.MemoryCopy(indexDataPtr, Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(buffer), meshData.IndexData.Length, meshData.IndexData.Length);
                }
            }
            
            data.subMeshCount = 1; // Unity supports up to 2^31-1 submeshes, but we only ever use a single one for meshes loaded from gltf.
            // The submesh spans indices 0 to IndexCount and is always drawn as triangles.
            data.SetSubMesh(0, new SubMeshDescriptor(0, meshData.IndexCount, MeshTopology.Triangles));
            
            var mesh = new Mesh();
            mesh.name = name;
            // This call disposes dataArray, so the writable data is not used after it.
            Mesh.ApplyAndDisposeWritableMeshData(dataArray, mesh);
            mesh.RecalculateBounds();
            if (!hasNormals)
            {
                mesh.RecalculateNormals();
            }

            return mesh;
        }
    }
}
