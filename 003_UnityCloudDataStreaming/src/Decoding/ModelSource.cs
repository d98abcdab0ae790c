/*
 * Holds what is needed to stream one model: its id, a cancellable asynchronous getter for its URI,
 * the resource provider, lighting type, texture settings and a detail multiplier. Every value is
 * set once in the constructor and none can be reassigned afterwards. The URI is not fetched here;
 * it is produced only when a caller invokes UriGetter with a token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class ModelSource
    {
        public LightingType LightingType { get; }
        public readonly ModelStreamId Id;
        public readonly Func<CancellationToken, Task<Uri>> UriGetter;
        public readonly IResourceProvider Provider;
        public StreamingTextureSettings TextureSettings { get; }
        public float DetailMultiplier { get; }

        public ModelSource(ModelStreamId modelId, Func<CancellationToken, Task<Uri>> uriGetter, 
            IResourceProvider provider, LightingType lightingType, StreamingTextureSettings textureSettings,
            float detailMultiplier)
        {
            Id = modelId;
            UriGetter = uriGetter;
            Provider = provider;
            LightingType = lightingType;
            TextureSettings = textureSettings;
            DetailMultiplier = detailMultiplier;
        }
    }
}
