/*
 * Loads one binary glTF chunk of a model. LoadGeometryAsync resolves the payload's URI and asks
 * the source's provider for the byte range given by Offset and Length. It reads the body and
 * parses it with glTFast into a GeometryObject named after the file and the range. URIs starting
 * with http or https are used as given. Dataset-prefixed and relative URIs are resolved against
 * the base URI returned by Source.UriGetter. Any other absolute URI is kept.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class ModelStream : IModelStream
    {
        const string k_DatasetPrefix = "dataset:///";
        const string k_HttpPrefix = "http://";
        const string k_HttpsPrefix = "https://";

        public ModelStream(ModelStreamId id, ModelSource source, ITransformValuesAccessor transform, IModelVisibilityAccessor visibility)
        {
            Id = id;
            Transform = transform;
            Source = source;
            Visibility = visibility;
        }

        public ModelStreamId Id { get; }

        public ModelSource Source { get; }

        public ITransformValuesAccessor Transform { get; }

        public IModelVisibilityAccessor Visibility { get; }

        public async Task<GeometryObject> LoadGeometryAsync(GeometryPayload geometryPayload, CancellationToken cancellationToken)
        {
            // A null URI fails at once, before any request or URI parsing.
            if (geometryPayload.Uri == null)
            {
                throw new NullReferenceException("Geometry payload has a null URL. Geometry payloads should only be provided by a call to the metadata API, do not attempt to construct your own. If this geometry payload was provided by the metadata API, please open a bug report.");
            }

            var gltfUri = await GetUriAsync(geometryPayload.Uri, cancellationToken);
            var path = gltfUri.AbsolutePath;

            var offset = geometryPayload.Offset;
            var length = geometryPayload.Length;
            var resourceRequestOptions = new ResourceRequestOptions(offset, length);
            // The response is disposed when the method exits, after its content has been read.
            using var response = await Source.Provider.Request(gltfUri, resourceRequestOptions, cancellationToken);

            var content = await response.GetContentAsByteAsync();
            // Cancellation noticed after the download returns null instead of throwing, so callers
            // must handle a null result.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            // Keeps the last path segment and appends the range. For example, path /a/b/model.glb
            // with offset 100 and length 50 gives model.glb[100,50].
            var name = $"{path[(path.LastIndexOf('/') + 1)..]}[{offset},{length}]";
            var gltfImport = new GltfImport(deferAgent: null);
            if (!await gltfImport.LoadGltfBinary(content, importSettings: null, cancellationToken: cancellationToken))
            {
                throw new InvalidOperationException($"Unable to load {name}");
            }

            return new GeometryObject(gltfImport, name);
        }

        async Task<Uri> GetUriAsync(string uri, CancellationToken cancellationToken)
        {
            if (uri.StartsWith(k_HttpsPrefix) || uri.StartsWith(k_HttpPrefix)) // check that the scheme is http or https.
            {
                return new Uri(uri);
            }

            if (uri.StartsWith(k_DatasetPrefix)) // check that the scheme is dataset.
            {
                var baseUri = await Source.UriGetter(cancellationToken);
                return new Uri(baseUri, uri.Replace(k_DatasetPrefix, string.Empty));
            }

            var newUri = new Uri(uri, UriKind.RelativeOrAbsolute);
            // Only a relative result waits on UriGetter. Absolute URIs with other schemes are
            // returned unchanged.
            if (!newUri.IsAbsoluteUri)
            {
                var baseUri = await Source.UriGetter(cancellationToken);
                newUri = new Uri(baseUri, uri);
            }

            return newUri;
        }
    }
}
