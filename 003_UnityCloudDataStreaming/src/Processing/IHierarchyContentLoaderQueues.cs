/*
 * Declares two TempNode queues, one for loading and one for adding, which Process drains
 * asynchronously.
 */
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Processing
{
    internal interface IHierarchyContentLoaderQueues
    {
        void EnqueueLoadingNode(TempNode node);
        void EnqueueAddNode(TempNode node);
        Task Process();
    }
}
