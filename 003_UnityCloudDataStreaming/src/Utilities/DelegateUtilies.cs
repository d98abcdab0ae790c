/*
 * Declares a delegate that takes one argument by reference, so the callee can change the caller's
 * value.
 */
namespace Unity.Cloud.DataStreaming.Utilities
{
    internal delegate void ActionRef<T1>(ref T1 p1);
}
