/*
 * Serializable pair of integer indices, each -1 unless deserialization sets it.
 */
namespace Unity.Cloud.DataStreaming.GltfLoader
{
    [System.Serializable]
    class MeshPrimitiveUnityId
    {
        public int featureIds = -1;
        public int ids = -1;
    }
}
