/*
 * Wraps a batch of render object commands as a read-only value.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Filtering
{
    struct ModifierRenderObjectBatch
    {
        public IEnumerable<RenderObjectCommand> Commands { get; }
        public ModifierRenderObjectBatch(IEnumerable<RenderObjectCommand> commands)
        {
            // Stores the caller's sequence itself, without enumerating it.
            Commands = commands;
        }
    }
}
