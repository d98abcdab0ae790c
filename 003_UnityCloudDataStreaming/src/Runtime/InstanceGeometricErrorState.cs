using Unity.Cloud.Common;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Represents the geometric error of an instance.
    /// </summary>
    public readonly struct InstanceGeometricErrorState
    {
        /// <summary>
        /// The instance identifier.
        /// </summary>
        public InstanceId InstanceId { get; }

        /// <summary>
        /// The instance geometric error.
        /// </summary>
        public float GeometricError { get; }

        internal  InstanceGeometricErrorState(InstanceId instanceId, float geometricError)
        {
            InstanceId = instanceId;
            GeometricError = geometricError;
        }
    }
}
