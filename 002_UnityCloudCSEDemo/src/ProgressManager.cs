using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Coordinates the display of a global progress indicator to reflect busy operations throughout the application.
    /// </summary>
    public static class ProgressManager
    {
        const string k_ProgressIndicatorElementName = "ProgressIndicator";

        static VisualElement m_ProgressIndicator;
        /// <summary>
        /// Counts outstanding operations; Enqueue and Dequeue must be paired for the indicator to
        /// hide again.
        /// </summary>
        static int m_ProgressCount;
        
        /// <summary>
        /// Derived from the counter directly, so it can change before UpdateVisibility shows it.
        /// </summary>
        public static bool IsBusy => m_ProgressCount > 0;

        /// <summary>
        /// Initializes the progress indicator UI element and sets it to be hidden by default.
        /// </summary>
        /// <remarks>This method should be called before any attempt is made to display or update progress
        /// indicators. If the progress indicator element is not found within the provided UI document, the behavior is
        /// undefined.</remarks>
        /// <param name="uiDocument">The UI document containing the progress indicator element. Must not be null.</param>
        public static void Initialize(UIDocument uiDocument)
        {
            m_ProgressIndicator = uiDocument.rootVisualElement.Q<VisualElement>(k_ProgressIndicatorElementName);
            m_ProgressIndicator.style.display = DisplayStyle.None;
        }
        
        /// <summary>
        /// Updates the visibility of the progress indicator based on the current progress count.
        /// </summary>
        /// <remarks>The progress indicator is hidden when no progress operations are active, and shown
        /// when at least one is in progress. Ensure this method is called whenever the progress state
        /// changes.</remarks>
        public static void UpdateVisibility()
        {
            // Changes in the counter appear only on the next call, which
            // ProgressManagerInitializer makes once per frame.
            m_ProgressIndicator.style.display = m_ProgressCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Increments the progress count to indicate that a new operation is awaiting processing.
        /// </summary>
        public static void Enqueue()
        {
            m_ProgressCount++;
        }
        
        /// <summary>
        /// Decreases the queue's progress count by one, indicating that an item has been removed.
        /// </summary>
        public static void Dequeue()
        {
            // Extra Dequeue calls are ignored, so the counter never goes below zero.
            if (m_ProgressCount > 0)
            {
                m_ProgressCount--;
            }
        }
    }
}
