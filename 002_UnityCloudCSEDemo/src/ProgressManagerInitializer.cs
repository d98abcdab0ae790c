using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Initializes the progress manager with the specified UI document and updates progress indicators each frame.
    /// </summary>
    public class ProgressManagerInitializer : MonoBehaviour
    {
        [Tooltip("The UI Document containing the progress indicator.")]
        [SerializeField]
        UIDocument uiDocument;

        void Awake()
        {
            ProgressManager.Initialize(uiDocument);
        }
        
        /// <summary>
        /// Polling each frame means Enqueue and Dequeue callers need not refresh the indicator
        /// themselves.
        /// </summary>
        void Update()
        {
            ProgressManager.UpdateVisibility();
        }
    }
}
