/*
 * Serializable filter entry built by MetadataQuery.WhereField from an operator, path segments and
 * an optional value.
 */
using System;
using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    [Serializable]
    class WhereCondition
    {
        public string Operator { get; set; }
        public IReadOnlyCollection<string> Path { get; set; }
        public string Value { get; set; }
    }
}
