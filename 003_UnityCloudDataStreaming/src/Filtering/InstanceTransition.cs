/*
 * An immutable value that ties an instance key to a geometric error and a transition type; all
 * three are set once in the constructor.
 */
namespace Unity.Cloud.DataStreaming.Filtering
{
    internal readonly struct InstanceTransition
    {
        public InstanceTransition(InstanceStateCache.InstanceKey key, float geometricError, InstanceTransitionType type)
        {
            Key = key;
            GeometricError = geometricError;
            Type = type;
        }

        public InstanceStateCache.InstanceKey Key { get; }
        public float GeometricError { get; }
        public InstanceTransitionType Type { get; }
    }
}
