/*
 * Serializable extension payload holding a primitive's array of feature ids.
 */
namespace Unity.Cloud.DataStreaming.GltfLoader
{
    [System.Serializable]
    class MeshPrimitiveFeature
    {
        public FeatureId[] featureIds;
    }
}
