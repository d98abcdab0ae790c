/*
 * Defines LoadCodes as bit flags, so that a capacity error and a network error can be reported
 * together. It also declares IUriLoader, which loads a data URI against a base URI and unloads
 * either a render object or a hierarchy node.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Processing
{

    [Flags]
    enum LoadCodes
    {
        /// <summary>
        /// None is zero, the value with no error flag set.
        /// </summary>
        None = 0,
        CapacityError = (1 << 0),
        NetworkError = (1 << 1)
    }

    interface IUriLoader
    {
        Task<UriLoadResult> LoadAsync(DataUri uri, Uri baseUri, CancellationToken token);
        Task UnloadAsync(RenderObjectData renderObject, CancellationToken token);
        Task UnloadAsync(IHierarchyNode hierarchy, CancellationToken token);
    }
}
