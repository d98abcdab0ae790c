// Stand-in for glTFast's import and instantiation settings, defer agent and logger.
using UnityEngine;

namespace GLTFast
{
    /// <summary>How textures are made when importing.</summary>
    public class ImportSettings
    {
        public bool GenerateMipMaps;

        /// <summary>Filter of textures whose sampler names none.</summary>
        public FilterMode DefaultFilterMode = FilterMode.Bilinear;

        public int AnisotropicFilterLevel = 1;
    }

    /// <summary>Whether instantiation makes a GameObject for the scene itself, above its root nodes.</summary>
    public enum SceneObjectCreation
    {
        Never,
        Always,
        WhenMultipleRootNodes,
    }

    /// <summary>How <see cref="GameObjectInstantiator"/> builds a scene.</summary>
    public class InstantiationSettings
    {
        public SceneObjectCreation SceneObjectCreation = SceneObjectCreation.WhenMultipleRootNodes;

        /// <summary>Layer given to every GameObject made.</summary>
        public int Layer;
    }

    /// <summary>Lets a long import yield between pieces of work, so a frame is not held up.</summary>
    public interface IDeferAgent
    {
        System.Threading.Tasks.Task BreakPoint();
    }

    /// <summary>Receives the import's errors and warnings; without one they go to the engine's log.</summary>
    public interface ICodeLogger
    {
        void Error(string message);

        void Warning(string message);
    }
}
