using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Announces the streaming tools to the UI at start, then opens and closes a tool each time its
    /// button is pressed: opening instantiates the tool's object, closing destroys it.
    /// </summary>
    public class StreamToolsController : MonoBehaviour
    {
        /// <summary>
        /// Raised by a tool button with the tool it opens or closes.
        /// </summary>
        public static Action<StreamingToolAsset> OnToolSelectedAction;

        /// <summary>
        /// Raised once at start with every tool, so the UI can build their buttons.
        /// </summary>
        public static Action<StreamingToolAsset[]> OnToolInitialising;

        /// <summary>
        /// Raised with a tool and whether it is now open.
        /// </summary>
        public static Action<StreamingToolAsset, bool> OnToolActiveChanged;

        [Tooltip("The tools offered in the toolbar.")]
        [SerializeField]
        StreamingToolAsset[] tools;

        readonly Dictionary<StreamingToolAsset, GameObject> m_OpenTools = new();

        void Awake()
        {
            OnToolSelectedAction += OnToolSelected;
        }

        void Start()
        {
            OnToolInitialising?.Invoke(tools);
        }

        void OnDestroy()
        {
            OnToolSelectedAction -= OnToolSelected;
        }

        void OnToolSelected(StreamingToolAsset tool)
        {
            if (m_OpenTools.Remove(tool, out var toolObject))
            {
                StreamToolsUIControllerBase.UpdateToolPanel?.Invoke(tool, toolObject, false);
                Destroy(toolObject);
                OnToolActiveChanged?.Invoke(tool, false);
                return;
            }

            toolObject = Instantiate(tool.ToolPrefab, transform);
            toolObject.name = tool.ToolName;
            toolObject.SetActive(true);
            m_OpenTools.Add(tool, toolObject);
            StreamToolsUIControllerBase.UpdateToolPanel?.Invoke(tool, toolObject, true);
            OnToolActiveChanged?.Invoke(tool, true);
        }
    }
}
