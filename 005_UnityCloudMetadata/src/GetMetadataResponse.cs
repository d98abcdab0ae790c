/*
 * Serializable page of query matches, with a Next string beside the results.
 */
using System;
using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    [Serializable]
    class GetMetadataResponse
    {
        public List<MatchJson> Results { get; set; }
        public string Next { get; set; }
    }

    class MatchJson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool HasChildren { get; set; }
        /// <summary>
        /// AncestorIds, RequestedMetadata and Geometry are typed as object, so their shape is left
        /// to the code that reads them.
        /// </summary>
        public object AncestorIds { get; set; }
        public object RequestedMetadata { get; set; }
        public object Geometry { get; set; }
    }
}
