using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents the configuration options for making queries, providing control over chunk size and parallelism.
    /// </summary>
    public struct QueryOptions
    {
        /// <summary>
        /// Default cap on results per request; the repository passes it to every new query.
        /// </summary>
        internal const int DefaultMaxResultsPerRequest = 1000;

        readonly internal int ChunkSize;
        readonly internal int Parallel;
        /// <summary>
        /// Left mutable so that WhereInstanceEquals can copy the query's existing cap into options
        /// supplied by the caller.
        /// </summary>
        internal int MaxResultsPerRequest;

        /// <summary>
        /// Constructs the parameters to pass when querying instances.
        /// </summary>
        /// <param name="chunkSize">
        /// The number of results to include in each request. <br />
        /// If the <see cref="MetadataQuery.WhereInstanceEquals(System.Collections.Generic.IEnumerable{Unity.Cloud.Common.InstanceId},Unity.Cloud.Metadata.QueryOptions)"/> is given 100 instance ids and <paramref name="chunkSize"/> is given 10, there will be 10 requests to the server.
        /// </param>
        /// <param name="parallel">
        /// The amount of concurrent requests to the server. If <paramref name="parallel"/> is 10 then 10 requests will be sent simultaneously, but the results will still be returned in the order that the requests were made.
        /// </param>
        /// <remarks>
        /// <paramref name="chunkSize"/> and <paramref name="parallel"/> must be greater than 0.
        /// </remarks>
        /// <returns>A struct containing the request properties.</returns>
        public QueryOptions(int chunkSize, int parallel) : this(chunkSize, parallel, DefaultMaxResultsPerRequest)
        {
        }

        /// <summary>
        /// No validation here; only the WhereInstanceEquals overload that takes QueryOptions
        /// rejects values of zero or less.
        /// </summary>
        internal QueryOptions(int chunkSize, int parallel, int maxResultsPerRequest)
        {
            ChunkSize = chunkSize;
            Parallel = parallel;
            MaxResultsPerRequest = maxResultsPerRequest;
        }
    }
}
