using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a metadata query that can be combined with other metadata queries and run asynchronously.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>Queries should not be re-used after using the <c>AsAsyncEnumerable</c> extension method.</item>
    /// <item>Queries may use more memory than is being viewed at any one time.</item>
    /// </list>
    /// </remarks>
    public class MetadataQuery : IAsyncEnumerable<MetadataInstance>
    {
        /// <summary>
        /// Default number of instance ids per request when filtering by id; it is replaced only
        /// through the QueryOptions overload.
        /// </summary>
        const int k_DefaultChunkSize = 2000;
        const int k_DefaultParallelQueries = 8;

        readonly GetMetadataParameters m_GetMetadataParameters;
        readonly Func<GetMetadataParameters, CancellationToken, IAsyncEnumerable<MetadataInstance>> m_GetMetadataAsync;

        /// <summary>
        /// Constructs a <see cref="MetadataQuery" /> object, that can be combined with other metadata queries and run, for instance, using <c>AsAsyncEnumerable</c> extension method.
        /// </summary>
        /// <remarks>
        /// Queries should not be re-used after using the <c>AsAsyncEnumerable</c> extension method.
        /// </remarks>
        internal MetadataQuery(
            Func<GetMetadataParameters, CancellationToken, IAsyncEnumerable<MetadataInstance>> getMetadataAsync,
            InstanceId parent,
            int maxDepth,
            int maxResultsPerRequest)
        {
            m_GetMetadataAsync = getMetadataAsync;
            // Defaults to every path, no field filters, no optional data, and an empty id list.
            m_GetMetadataParameters = new GetMetadataParameters
            {
                In = new List<InstanceId>(),
                Select = MetadataPathCollection.All,
                Where = null,
                Options = new(k_DefaultChunkSize, k_DefaultParallelQueries, maxResultsPerRequest),
                ParentId = parent,
                MaxDepth = maxDepth,
                OptionalData = null
            };
        }

        /// <summary>
        /// Defines a collection of metadata paths from the metadata structure to select data.
        /// </summary>
        /// <param name="paths">The collection of paths to look for while running the query.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery Select(MetadataPathCollection paths)
        {
            m_GetMetadataParameters.Select = paths;
            return this;
        }

        /// <summary>
        /// Defines a collection of metadata paths from the metadata structure to select data.
        /// </summary>
        /// <param name="paths">The collection of paths to look for while running the query.</param>
        /// <param name="optionalData">The Optional Data Enumeration Value.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery Select(MetadataPathCollection paths, OptionalData optionalData)
        {
            // Stored before the paths, so both are updated on the same query instance.
            m_GetMetadataParameters.OptionalData = optionalData;
            return Select(paths);
        }

        /// <summary>
        /// Defines a filter on the ancestors of the instances to be selected by the query.
        /// A match of any ancestor having the provided identifier will sand a selection of the instance.
        /// </summary>
        /// <param name="ancestor">The ancestor identifier to compare against the ancestors of each instance during the query.</param>
        /// <returns>The current metadata query.</returns>
        /// <seealso cref="WhereHasAncestor(Unity.Cloud.Common.InstanceId,int)" />
        public MetadataQuery WhereHasAncestor(InstanceId ancestor)
        {
            return WhereHasAncestor(ancestor, int.MaxValue);
        }

        /// <summary>
        /// Defines a filter on the ancestors of the instances to be selected by the query.
        /// A match of any ancestor having the provided identifier will trigger a selection of the instance.
        /// </summary>
        /// <param name="ancestor">The ancestor identifier to compare against the ancestors of each instance during the query.</param>
        /// <param name="maxDepth">
        /// An integer defining how far in the ancestors list the service should be looking.
        /// The selection is a match if the ancestor exists between one and this <paramref name="maxDepth" />.
        /// It starts at 1, being the first ancestor.
        /// </param>
        /// <returns> The current metadata query. </returns>
        /// <seealso cref="WhereHasAncestor(Unity.Cloud.Common.InstanceId)" />
        /// <example>
        /// <code>
        /// instanceA
        ///  └── instanceB
        ///       └── instanceC
        ///            └── instanceD
        ///                 └── instanceE
        ///                      </code>
        /// If you're trying to select <c>instanceE</c>, you can use <c>WhereHasAncestor(2)</c>. <br />
        /// This sets the depth to two, which will then try to match the direct parent (depth = 1) <c>instanceD</c> or its parent (depth = 2) <c>instanceC</c>. <br />
        /// </example>
        public MetadataQuery WhereHasAncestor(InstanceId ancestor, int maxDepth)
        {
            // A later call replaces the earlier ancestor and depth; only one ancestor filter is
            // kept.
            m_GetMetadataParameters.ParentId = ancestor;
            m_GetMetadataParameters.MaxDepth = maxDepth;
            return this;
        }

        /// <summary>
        /// Defines a filter on the value of the field refered by the path.
        /// </summary>
        /// <param name="path">The path to the object's property being compared against the input value.</param>
        /// <param name="value"> A string that is compared to the input object's field's value. </param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereFieldEquals(MetadataPath path, string value)
        {
            return WhereField(path, value, WhereOp.Equals);
        }

        /// <summary>
        /// Defines a filter on the value of the field refered by the path.
        /// </summary>
        /// <param name="path">The path to the object's property being compared against the input value.</param>
        /// <param name="value"> A string that is compared to the input object's field's value. </param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereFieldNotEquals(MetadataPath path, string value)
        {
            return WhereField(path, value, WhereOp.NotEquals);
        }

        /// <summary>
        /// Defines a filter on the field referred by the path. The field has to be defined.
        /// </summary>
        /// <param name="path">The path to the object's property being compared against the input value.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereFieldExists(MetadataPath path)
        {
            // Exists is expressed as "not equal to null". With a null value no "value" segment is
            // appended, so the condition tests the field itself.
            return WhereField(path, null, WhereOp.NotEquals);
        }

        /// <summary>
        /// Defines a filter on the field referred by the path. The field has NOT to be defined.
        /// </summary>
        /// <param name="path">The path to the object's property being compared against the input value.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereFieldNotExists(MetadataPath path)
        {
            // Not-exists is expressed as "equal to null".
            return WhereField(path, null, WhereOp.Equals);
        }

        MetadataQuery WhereField(MetadataPath path, string value, WhereOp op)
        {
            // Materializes the segments into a new list, so appending "value" never changes the
            // caller's path.
            var pathList = path.Select(each => each.ToString()).ToList();

            // An empty path would build a condition with no target, so it is rejected here; a
            // default MetadataPath also enumerates as empty and is rejected.
            if (pathList.Count == 0)
            {
                throw new ArgumentException($"The where path condition cannot be empty.", nameof(path));
            }

            // Comparisons against a value target the field's "value" child. For example, a path of
            // "a" and "b" compared with "x" becomes a, b, value.
            if (value != null)
            {
                pathList.Add("value");
            }

            // Created lazily so that Where stays null until a condition is added. Conditions
            // accumulate across calls.
            m_GetMetadataParameters.Where ??= new List<WhereCondition>();
            m_GetMetadataParameters.Where.Add(new WhereCondition { Path = pathList, Value = value, Operator = op.ToString() });

            return this;
        }

        /// <summary>
        /// Defines a filter on the instances identifiers.
        /// </summary>
        /// <param name="instanceIds">The instances identifiers being compared against in the query.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereInstanceEquals(IEnumerable<InstanceId> instanceIds)
        {
            // Stores the caller's sequence lazily, so it is read only when the query runs. Chunk
            // size and parallelism keep their current settings.
            m_GetMetadataParameters.In = instanceIds;

            return this;
        }

        /// <summary>
        /// Defines a filter on the instances identifiers.
        /// </summary>
        /// <param name="instanceIds">The instances identifiers being compared against in the query.</param>
        /// <param name="options">
        /// The query parameters:
        /// <list type="bullet">
        /// <item><description>the chunk size, which indicates the number of instances per HTTP request,</description></item>
        /// <item><description>the number of concurrent queries submitted at the same time to the metadata service.</description></item>
        /// </list>
        /// </param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereInstanceEquals(IEnumerable<InstanceId> instanceIds, QueryOptions options)
        {
            if (options.ChunkSize <= 0)
            {
                throw new ArgumentException("The chunk size must be greater than 0.", nameof(options));
            }

            if (options.Parallel <= 0)
            {
                throw new ArgumentException("The parallel queries must be greater than 0.", nameof(options));
            }

            // Keeps the per-request result cap set by the repository; callers cannot change it
            // through this overload.
            options.MaxResultsPerRequest = m_GetMetadataParameters.Options.MaxResultsPerRequest;

            m_GetMetadataParameters.In = instanceIds;
            m_GetMetadataParameters.Options = options;

            return this;
        }

        /// <summary>
        /// Defines a filter on the instances identifiers.
        /// </summary>
        /// <param name="instanceIds">The instances identifiers being compared against in the query.</param>
        /// <returns>The current metadata query.</returns>
        public MetadataQuery WhereInstanceEquals(params InstanceId[] instanceIds)
        {
            // A null array throws here from AsEnumerable.
            return WhereInstanceEquals(instanceIds.AsEnumerable());
        }

        async IAsyncEnumerator<MetadataInstance> 
            IAsyncEnumerable<MetadataInstance>.GetAsyncEnumerator(CancellationToken cancellationToken)
        {
            // The parameters are read when enumeration starts, so builder calls made afterwards
            // can affect a query that is enumerated again.
            await using var enumerator = m_GetMetadataAsync(m_GetMetadataParameters, cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                yield return enumerator.Current;
            }
        }
    }
}
