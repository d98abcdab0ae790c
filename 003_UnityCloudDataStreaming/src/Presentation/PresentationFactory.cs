using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Factory for <see cref="PresenterNode"/> and <see cref="IPresenter"/> objects.
    /// </summary>
    internal static class PresentationFactory
    {
        /// <summary>
        /// Creates the <see cref="DefaultPresenter"/>.
        /// </summary>
        /// <returns>The <see cref="DefaultPresenter"/>.</returns>
        public static IPresenter CreateDefaultPresenter()
        {
            // Each call returns a new presenter. Nothing is cached or shared.
            return new DefaultPresenter();
        }

        /// <summary>
        /// Creates the <see cref="DefaultPresenterNode"/>.
        /// </summary>
        /// <param name="presenter">The presenter used in the rendering implementation.</param>
        /// <param name="unityLayer">The unity layer index that the rendered objects will be assigned to.</param>
        /// <param name="sources">The render object sources that are applicable</param>
        /// <returns>The <see cref="PresenterNode"/> presenter implementation.</returns>
        public static PresenterNode CreateDefaultPresenterNode(
            IPresenter presenter,
            int unityLayer,
            DataSourceCollection sources)
        {
            // The node subscribes to the source collection's add and remove events and takes
            // ownership of the presenter, which is disposed when the node is disposed.
            return new DefaultPresenterNode(presenter, unityLayer, sources);
        }
    }
}
