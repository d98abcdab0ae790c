/*
 * Wraps a batch of instance commands; the sequence is stored as given, not enumerated.
 */
using System.Collections.Generic;

namespace Unity.Cloud.DataStreaming.Filtering
{
    struct ModifierInstanceBatch
    {
        public IEnumerable<InstanceCommand> Commands { get; }
        public ModifierInstanceBatch(IEnumerable<InstanceCommand> commands)
        {
            Commands = commands;
        }
    }
}
