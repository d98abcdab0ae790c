namespace Unity.Cloud.DataStreaming.GltfLoader
{
    partial class UnityIdsImport
    {
        /// <summary>
        /// Reads the id tables as soon as the import's accessors are available, before any mesh is
        /// added, so GetIds answers while the scene is built.
        /// </summary>
        void GltfImportLoadAccessorDataEvent()
        {
            var root = m_GltfImport.GetSourceRoot();
            if (root == null)
                return;

            GltfImportLoadAccessorDataEventInternal(m_GltfImport.GetAccessorData, root, ref m_IDTables);
        }
    }
}
