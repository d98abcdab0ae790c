/*
 * Keeps one streaming tool's settings as an editor-created asset; the serialized fields have only
 * getters, so run-time code reads but never changes them.
 */
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Describes one streaming tool: its toolbar button, where the button goes, and the tool object
    /// StreamToolsController creates when the tool is opened.
    /// </summary>
    [CreateAssetMenu(fileName = "StreamingToolAsset", menuName = "UC/Assets/Streaming Tool")]
    public class StreamingToolAsset : ScriptableObject
    {
        [Tooltip("Name shown on the tool's button and tab.")]
        [SerializeField]
        string toolName;

        [Tooltip("Icon shown on the tool's button.")]
        [SerializeField]
        Texture2D toolIcon;

        [Tooltip("Whether the tool shows a panel in the tool tabs.")]
        [SerializeField]
        bool hasPanel;

        [Tooltip("Name of the toolbar list holding the button: ToolScrollListTop, ToolScrollListCenter or ToolScrollListTransform.")]
        [SerializeField]
        string parentList;

        [Tooltip("The object instantiated while the tool is open, holding its controller and UI components.")]
        [SerializeField]
        GameObject toolPrefab;

        /// <summary>
        /// StreamToolsController also gives this name to the tool object it instantiates.
        /// </summary>
        public string ToolName => toolName;

        public Texture2D ToolIcon => toolIcon;

        public bool HasPanel => hasPanel;

        public string ParentList => parentList;

        /// <summary>
        /// Instantiated under StreamToolsController's object on each open and then activated, so
        /// the prefab itself may be saved inactive.
        /// </summary>
        public GameObject ToolPrefab => toolPrefab;
    }
}
