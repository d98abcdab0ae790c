// Stand-in for glTFast's two importer front ends: the default one and the one over Newtonsoft.Json that exposes the source JSON to add-ons.
using GLTFast.Loading;
using GLTFast.Materials;

namespace GLTFast
{
    /// <summary>The importer; see <see cref="GltfImportBase"/>.</summary>
    public class GltfImport : GltfImportBase
    {
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null,
            IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
            : base(downloadProvider, deferAgent, materialGenerator, logger)
        {
        }
    }
}

namespace GLTFast.Newtonsoft
{
    /// <summary>The importer whose source JSON, with its raw extensions, is readable after loading.</summary>
    public class GltfImport : GltfImportBase
    {
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null,
            IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
            : base(downloadProvider, deferAgent, materialGenerator, logger)
        {
        }

        /// <summary>The glTF JSON as read, or null before loading.</summary>
        public Schema.Root GetSourceRoot()
        {
            return SourceRoot;
        }
    }
}
