/*
 * A presenter node that can destroy objects it holds and exposes transform and visibility
 * accessors.
 */
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    interface IPresenterModel : IPresenterNode
    {
        void DestroyObject(IPresenterObject obj);

        ITransformValuesAccessor Transform { get; }
        IModelVisibilityAccessor Visibility { get; }
    }
}
