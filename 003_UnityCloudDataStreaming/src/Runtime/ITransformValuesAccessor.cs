namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Accessor to modify an instance transform values.
    /// </summary>
    public interface ITransformValuesAccessor
    {
        /// <summary>
        /// Get the transform values.
        /// </summary>
        /// <returns>Transform values</returns>
        public TransformValues Get();

        /// <summary>
        /// Set the transform values.
        /// </summary>
        /// <param name="transformValues">Transform values to be set.</param>
        public void Set(TransformValues transformValues);
    }
}
