namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Class to store the tool opened by a button
    /// </summary>
    public class StreamToolData
    {
        /// <summary>
        /// This is the asset the button opens, fixed at construction.
        /// </summary>
        StreamingToolAsset m_ToolAsset;

        /// <summary>
        /// Stores the tool that is opened when the tool's button is pressed
        /// </summary>
        /// <param name="toolAsset">The tool to open</param>
        public StreamToolData(StreamingToolAsset toolAsset)
        {
            m_ToolAsset = toolAsset;
        }

        /// <summary>
        /// This broadcasts through the static action. Nothing happens if no listener is registered.
        /// </summary>
        public void OnButtonPress()
        {
            StreamToolsController.OnToolSelectedAction?.Invoke(m_ToolAsset);
        }
    }
}
