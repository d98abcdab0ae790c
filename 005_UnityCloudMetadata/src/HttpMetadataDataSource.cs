/*
 * Fetches metadata instances and the list of metadata key paths from an HTTP service. The public
 * query turns its parameters into one JSON request and pages through it with a cursor. When the id
 * list is larger than the chunk size, the ids are split into chunks that run as concurrent paged
 * queries, and the number started without a pause is limited by the parallelism option. Each page
 * is a POST with a limit and an optional cursor in the query string. Keys are read with a GET on a
 * "keys" URI derived once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// ItemsDataSource implementation that serves data from a http server.
    /// </summary>
    internal class HttpMetadataDataSource : IMetadataDataSource
    {
        readonly IServiceHttpClient m_ServiceHttpClient;
        readonly Uri m_MetadataRequestUri;
        readonly Uri m_MetadataKeysRequestUri;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpMetadataDataSource"/> class.
        /// </summary>
        /// <param name="serviceHttpClient">
        /// The <see cref="IServiceHttpClient"/> implementation used for http request.
        /// </param>
        /// <param name="uri">
        /// The <see cref="Uri"/> target server.
        /// </param>
        public HttpMetadataDataSource(IServiceHttpClient serviceHttpClient, Uri uri)
        {
            m_MetadataRequestUri = uri;

            // Resolving a relative "keys" against a base URI replaces its last segment unless the
            // base ends with "/", so "/a/metadata" becomes "/a/metadata/keys" rather than
            // "/a/keys".
            m_MetadataKeysRequestUri = uri.AbsoluteUri.EndsWith("/") ? new Uri(uri, "keys") : new Uri(new Uri($"{uri.AbsoluteUri}/"), "keys");

            var source = Assembly.GetExecutingAssembly();
            // Every request made by this class goes through this client, which carries the source
            // headers taken from this assembly.
            m_ServiceHttpClient = serviceHttpClient.WithApiSourceHeadersFromAssembly(source);
        }

        public async IAsyncEnumerable<MetadataInstance> GetMetadataAsync(GetMetadataParameters parameters, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // InstanceId.None maps to null, so no parent filter is sent.
            var parentId = parameters.ParentId != InstanceId.None ? parameters.ParentId.ToString() : null;
            var ids = parameters.In?.Select(o => o.ToString()).ToList();

            var request = new GetMetadataRequestJson
            {
                Ids = ids,
                MaxDepth = parameters.MaxDepth,
                ParentId = parentId,
                SelectedKeys = parameters.Select.Paths?.Select(key => key.ToString()),
                WhereConditions = parameters.Where,
                Fields = parameters.OptionalData?.GetFieldNames(),
            };

            // With ChunkSize 100, a list of 250 ids takes the chunked path, while exactly 100 ids
            // are sent as one request.
            if (ids != null && ids.Count > parameters.Options.ChunkSize)
            {
                // Chunk request
                await foreach (var each in GetParallelMetadataAsync(ids, request, parameters.Options, cancellationToken))
                {
                    yield return each;
                }
            }
            else
            {
                await foreach (var each in GetMetadataAsync(request, parameters.Options, cancellationToken))
                {
                    yield return each;
                }
            }
        }

        async IAsyncEnumerable<MetadataInstance> GetMetadataAsync(GetMetadataRequestJson request, QueryOptions options, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // An empty cursor adds no cursor parameter for the first page; the loop stops when the
            // response's Next is null.
            var cursor = string.Empty;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await GetMetadataResponseAsync(request, options.MaxResultsPerRequest, cursor, cancellationToken);

                foreach (var each in response.Results)
                {
                    yield return MetadataContainerConverter.ToMetadataInstance(
                        each.Id, each.Name, each.AncestorIds, each.HasChildren, each.RequestedMetadata, each.Geometry);
                }
                cursor = response.Next;
            } while (cursor != null);
        }

        async IAsyncEnumerable<MetadataInstance> GetParallelMetadataAsync(IReadOnlyCollection<string> instanceIds, GetMetadataRequestJson request, QueryOptions options, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var tasks = new List<Task<List<MetadataInstance>>>();
            var parallel = new List<Task<List<MetadataInstance>>>();
            // With 250 ids and ChunkSize 100, chunks start at 0, 100 and 200, with sizes 100, 100
            // and 50.
            for (int i = 0; i < instanceIds.Count; i = i + options.ChunkSize)
            {
                var ids = instanceIds.Skip(i).Take(options.ChunkSize);
                request.Ids = ids;
                var task = GetMetadataAsync(request, options, cancellationToken).ToListAsync(cancellationToken);
                parallel.Add(task);
                tasks.Add(task);

                // Once the in-flight count reaches the Parallel option, waits for at least one
                // chunk to finish and drops the completed ones before starting the next.
                if (parallel.Count >= options.Parallel)
                {
                    await Task.WhenAny(parallel);
                    parallel.RemoveAll(each => each.IsCompleted);
                }
            }

            if (tasks.Count > 0)
            {
                // Also awaits chunks already removed from the in-flight list, so an exception from
                // any chunk surfaces here.
                await Task.WhenAll(tasks);
            }

            // Results come out in chunk order, not completion order, and nothing is yielded until
            // every chunk has finished.
            foreach (var instance in tasks.SelectMany(task => task.Result))
            {
                yield return instance;
            }
        }

        async Task<GetMetadataResponse> GetMetadataResponseAsync(GetMetadataRequestJson requestJson, int limit, string cursor, CancellationToken cancellationToken)
        {
            // For example, limit 50 and cursor "abc" produce the query "limit=50&cursor=abc".
            cursor = string.IsNullOrEmpty(cursor) ? "" : ("&cursor=" + cursor);
            try
            {
                var urlBuilder = new UriBuilder(m_MetadataRequestUri);
                urlBuilder.Query = $"limit={limit}{cursor}";

                return await m_ServiceHttpClient.PostJsonAsync<GetMetadataResponse>(urlBuilder.Uri.AbsoluteUri, requestJson, cancellationToken: cancellationToken);
            }
            catch (NotFoundException)
            {
                // A not-found response counts as an empty page, and its null Next ends the paging
                // loop.
                return new GetMetadataResponse { Results = new List<MatchJson>() };
            }
        }

        public async Task<MetadataPathCollection> GetAllPathsAsync()
        {
            try
            {
                var path = m_MetadataKeysRequestUri.AbsoluteUri;
                // No cancellation token is passed, so this request cannot be cancelled by the
                // caller.
                var response = await m_ServiceHttpClient.GetJsonAsync<GetMetadataKeysResponse>(path, cancellationToken: default);
                return new MetadataPathCollection(response.Keys);
            }
            catch (NotFoundException)
            {
                // A missing keys resource yields an empty collection instead of an exception.
                return new MetadataPathCollection(new List<MetadataPath>());
            }
        }
    }
}
