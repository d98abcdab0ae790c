using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Order 100 makes tool controllers run after default scripts and after UI controllers with
    /// negative order.
    /// </summary>
    [DefaultExecutionOrder(100)]
    /// <summary>
    /// Defines the interface for a tool window, which can be opened/closed
    /// </summary>
    public abstract class StreamToolControllerBase : MonoBehaviour
    {
        // Action invoked when the tool is opened in UI
        public System.Action onToolOpened;

        // Action invoked when the tool is closed in UI
        public System.Action onToolClosed;

        /// <summary>
        /// Opens the tool. Implementations raise onToolOpened for the UI.
        /// </summary>
        public abstract void OnToolOpened();

        /// <summary>
        /// Closes the tool.
        /// </summary>
        public abstract void OnToolClosed();
    }
}
