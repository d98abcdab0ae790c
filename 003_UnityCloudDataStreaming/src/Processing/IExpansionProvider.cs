/*
 * Declares how the expansion of the node hierarchy is driven. A provider takes root tilesets per
 * model and nested tilesets under a parent node, can be updated or forced to refresh, and hands
 * out expansion targets. Each target lists the node transitions to display and to hide. A consumer
 * steps through the target with HasNextNode and GetNextNodeToDisplay, attaches payload info, and
 * ends it with Complete and an ExpansionCode.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface IExpansionProvider
    {
        IExpansionTarget GetNextExpansion();
        /// <summary>
        /// Root tilesets are added asynchronously per model stream, while nested tilesets are added
        /// synchronously under an existing parent node.
        /// </summary>
        Task AddRootTileset(ModelStreamId modelId, IHierarchyNode hierarchy, Uri baseUri);
        void AddTileset(NodeId parent, IHierarchyNode hierarchy, Uri baseUri);
        List<ModelBounds> GetWorldBounds(List<ModelStreamId> streamIds);
        void Update();
        void ForceRefresh();
    }

    interface IExpansionTarget
    {
        IReadOnlyList<NodeTransition> NodesToDisplay { get; }
        IReadOnlyCollection<NodeTransition> NodesToHide { get; }

        bool HasNextNode();
        NodeTransition GetNextNodeToDisplay();
        void SetNodeInfo(NodePayloadInfo nodeInfo);
        bool IsEmpty();
        bool IsInvalid();

        Task<bool> HasDependencyFailuresAsync(CancellationToken token);
        void Complete(ExpansionCode code);
    }
}
