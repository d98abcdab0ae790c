using Unity.Cloud.DataStreaming.Decoding;
using System.Collections.Generic;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Class holding the new visibility of some render objects
    /// </summary>
    internal class Visibility : IVisibility
    {
        /// <summary>
        /// The object now displayed. It was not displayed previously but now it is.
        /// </summary>
        public List<RenderObjectData> DisplayedObjects { get; }

        /// <summary>
        /// The object now hidden. It was visible previously.
        /// </summary>
        public List<RenderObjectData> HiddenObjects { get; }

        /// <summary>
        /// Both lists are stored as given, not copied, so later changes by the caller show through
        /// this object.
        /// </summary>
        public Visibility(List<RenderObjectData> displayedObjects, List<RenderObjectData> hiddenObjects)
        {
            DisplayedObjects = displayedObjects;
            HiddenObjects = hiddenObjects;
        }
    }
}
