/*
 * Declares a settable disposed flag and a settable integer index for a streaming object.
 */
namespace Unity.Cloud.DataStreaming.Utilities
{
    interface IStreamingObject
    {
        bool Disposed { get; set; }
        int Index { get; set; }
    }
}
