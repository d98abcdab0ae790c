using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Initializes the logger component with a specified UI document. Place this on a GameObject to enable logging
    /// functionality within the UI.
    /// </summary>
    public class LoggerInitializer : MonoBehaviour
    {
        [Tooltip("The UI Document containing the log label.")]
        [SerializeField]
        UIDocument uiDocument;

        /// <summary>
        /// Awake runs before any Update, so the label exists before the first UpdateTimer call.
        /// </summary>
        void Awake()
        {
            Logger.Initialize(uiDocument);
        }

        void Update()
        {
            // Fading follows scaled time, so with timeScale at 0 the log never fades or clears.
            Logger.UpdateTimer(Time.deltaTime);
        }
    }
}
