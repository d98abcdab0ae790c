/*
 * Serializable request shape that carries identifiers, keys and filters as plain strings; MaxDepth
 * is nullable, so it can stay unset.
 */
using System;
using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    [Serializable]
    struct GetMetadataRequestJson
    {
        public IEnumerable<string> Ids { get; set; }
        public int? MaxDepth { get; set; }
        public string ParentId { get; set; }
        public IEnumerable<string> SelectedKeys { get; set; }
        public IEnumerable<WhereCondition> WhereConditions { get; set; }
        public IEnumerable<string> Fields { get; set; }
    }
}
