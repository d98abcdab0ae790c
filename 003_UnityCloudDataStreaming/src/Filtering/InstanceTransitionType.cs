/*
 * The three kinds of instance change: added, removed or changed.
 */
namespace Unity.Cloud.DataStreaming.Filtering
{
    enum InstanceTransitionType
    {
        Added,
        Removed,
        Changed
    }
}
