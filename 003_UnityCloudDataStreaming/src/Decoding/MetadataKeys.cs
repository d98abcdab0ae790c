/*
 * Fixed metadata key strings, all under one reverse-domain prefix, for bounds, node ID, geometric
 * error and punctual light data.
 */
namespace Unity.Cloud.DataStreaming.Decoding
{
    static class MetadataKeys
    {
        public const string Bounds = "com.unity.cloud.data-streaming.bounds";
        public const string NodeId = "com.unity.cloud.data-streaming.nodeid";
        public const string GeometricError = "com.unity.cloud.data-streaming.geometricerror";
        public const string PunctualLightData = "com.unity.cloud.data-streaming.punctuallightdata";
    }
}
