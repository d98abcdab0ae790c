/*
 * Mutable query settings that MetadataQuery's builder methods fill in and pass to its fetch
 * delegate when the query is enumerated.
 */
using System.Collections.Generic;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    class GetMetadataParameters
    {
        public IEnumerable<InstanceId> In { get; set; }
        public List<WhereCondition> Where { get; set; }
        public MetadataPathCollection Select { get; set; }
        public OptionalData OptionalData { get; set; }
        public QueryOptions Options { get; set; }
        /// <summary>
        /// Both defaults mean no limit and no parent.
        /// </summary>
        public int MaxDepth { get; set; } = int.MaxValue;
        public InstanceId ParentId { get; set; } = InstanceId.None;
    }
}
