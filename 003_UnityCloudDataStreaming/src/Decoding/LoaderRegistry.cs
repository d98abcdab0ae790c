/*
 * Pairs a loader with the data types it handles.
 */
using System.Collections.Generic;
using System.Linq;

namespace Unity.Cloud.DataStreaming.Decoding
{
    readonly struct LoaderRegistry
    {
        public IEnumerable<DataType> DataTypes { get; }
        public ILoader Loader { get; }

        public LoaderRegistry(ILoader loader, IEnumerable<DataType> dataTypes)
        {
            // Copying to a list fixes the set at construction, so later reads neither rerun a lazy
            // query nor follow changes to the caller's collection.
            DataTypes = dataTypes.ToList(); // Deferred execution guard.
            Loader = loader;
        }
    }
}
