namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Accessor to modify a collection of visibility values
    /// </summary>
    public interface IModelVisibilityAccessor
    {
        /// <summary>
        /// Get the current value.
        /// </summary>
        public bool Get();
    
        /// <summary>
        /// Set the current value.
        /// </summary>
        /// <param name="visibility">Value to be set.</param>
        public void Set(bool visibility);
    }
}
