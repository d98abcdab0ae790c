namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// One feature-ID set of a primitive's mesh-features extension. -1 marks a value not present
    /// in the source.
    /// </summary>
    [System.Serializable]
    class FeatureId
    {
        public int featureCount = -1;
        public int nullFeatureId = -1;
        public string label;
        public int attribute = -1;
        public FeatureIdTexture texture;
        public int propertyTable = -1;
    }

    /// <summary>
    /// The texture holding feature indices: which glTF texture, which texture coordinate set, and
    /// which channels, least significant first.
    /// </summary>
    [System.Serializable]
    class FeatureIdTexture
    {
        public int index = -1;
        public int texCoord;
        public int[] channels = { 0 };
    }
}
