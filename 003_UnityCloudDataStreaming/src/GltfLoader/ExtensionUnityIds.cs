namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// Name of the glTF extension that carries the instance id tables and each primitive's table.
    /// </summary>
    static class ExtensionUnityIds
    {
        public const string EXTENSION_NAME = "UNITY_ids";

        public static bool SupportsExtension(string extensionName)
        {
            return extensionName == EXTENSION_NAME;
        }
    }
}
