// Stand-in for glTFast's import add-on hooks: an add-on joins one import, and the instantiators of that import.
using System;

namespace GLTFast.Addons
{
    /// <summary>
    /// One add-on's state for one import. The add-on joins an import in <see cref="Inject(GltfImportBase)"/>
    /// (usually by registering itself with <see cref="GltfImportBase.AddImportAddonInstance{T}"/> and
    /// subscribing to the import's events); each instantiator of that import is then passed to
    /// <see cref="Inject(IInstantiator)"/> before the scene is built. The import disposes its
    /// add-ons when it is disposed.
    /// </summary>
    public abstract class ImportAddonInstance : IDisposable
    {
        /// <summary>
        /// True when the add-on handles the glTF extension <paramref name="extensionName"/>, so a file
        /// that requires it can be imported.
        /// </summary>
        public abstract bool SupportsGltfExtension(string extensionName);

        public abstract void Inject(GltfImportBase gltfImport);

        public abstract void Inject(IInstantiator instantiator);

        public abstract void Dispose();
    }
}
