/*
 * Lists the outcome codes passed to IExpansionTarget.Complete: complete, incomplete, out of
 * capacity, dependency failure or other.
 */
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    enum ExpansionCode
    {
        Complete,
        Incomplete,
        Capacity,
        Dependency,
        Other
    }
}
