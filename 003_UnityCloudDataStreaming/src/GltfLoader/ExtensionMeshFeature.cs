namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// Name of the glTF extension that carries per-primitive feature IDs.
    /// </summary>
    static class ExtensionMeshFeature
    {
        public const string EXTENSION_NAME = "EXT_mesh_features";

        public static bool SupportsExtension(string extensionName)
        {
            return extensionName == EXTENSION_NAME;
        }
    }
}
