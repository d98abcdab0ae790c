using System;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controls the UI for the StreamTools.
    /// </summary>
    public class StreamToolsUIControllerBase : MonoBehaviour
    {
        /// <summary>
        /// Raised with the tool asset, its controller object and whether it became active;
        /// StreamToolsUIController subscribes to it.
        /// </summary>
        public static Action<StreamingToolAsset, GameObject, bool> UpdateToolPanel;

    }
}
