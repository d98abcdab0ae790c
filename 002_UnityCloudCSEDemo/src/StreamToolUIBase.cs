using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Base class for UI associated with a StreamTool.
    /// Designed specifically for UIToolkit. 
    /// </summary>
    public abstract class StreamToolUIBase : MonoBehaviour
    {
        /// <summary>
        /// Keeps asset references saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("m_toolUIAsset")]
        [Tooltip("The UI asset (VisualTreeAsset) associated with this tool.")]
        [SerializeField]
        VisualTreeAsset toolUIAsset;
        /// <summary>
        /// Set by subclasses from the controller object; DisposeUI in subclasses relies on it to
        /// unsubscribe.
        /// </summary>
        protected StreamToolControllerBase Controller;

        /// <summary>
        /// Instantiated once per opened panel by StreamToolsUIController.
        /// </summary>
        public VisualTreeAsset ToolUIAsset => toolUIAsset;

        /// <summary>
        /// Initializes the UI associated with a StreamTool.
        /// </summary>
        /// <param name="parent">The parent UI element to which the tool UI will be added.</param>
        /// <param name="controller">The GameObject that controls the tool functionality.</param>
        public abstract void InitialiseUI(VisualElement parent, GameObject controller);

        /// <summary>
        /// Counterpart to InitialiseUI; subclasses undo the subscriptions made there.
        /// </summary>
        public abstract void DisposeUI();
    }
}
