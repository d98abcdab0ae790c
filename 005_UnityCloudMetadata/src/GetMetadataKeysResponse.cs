/*
 * Serializable response shape that holds a list of metadata key strings.
 */
using System;
using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    [Serializable]
    class GetMetadataKeysResponse
    {
        public List<string> Keys { get; set; }
    }
}
