using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Turns decoded render data into displayed objects: one root per model source, objects created
    /// and destroyed per render data, and visibility changes applied on the main thread.
    /// </summary>
    internal abstract class PresenterNode : IDisposable
    {
        /// <summary>
        /// Raised when a command allocates the objects of a render data tree.
        /// </summary>
        public abstract event Action<IPresenterModel, RenderObjectData> InstanceAllocated;

        /// <summary>
        /// Raised when a command disposes the objects of a render data tree.
        /// </summary>
        public abstract event Action<RenderObjectData> InstanceDisposed;

        /// <summary>
        /// Raised when a command changes whether a render data tree is shown.
        /// </summary>
        public abstract event Action<RenderObjectData, bool> VisibilityUpdated;

        /// <summary>
        /// Creates the root object of a model source.
        /// </summary>
        public abstract void CreateRoot(ModelSource source);

        /// <summary>
        /// Removes the root object of a model source.
        /// </summary>
        public abstract void DestroyRoot(ModelSource source);

        /// <summary>
        /// Transform of the root object of a model.
        /// </summary>
        public abstract ITransformValuesAccessor GetTransformAccessor(ModelStreamId id);

        /// <summary>
        /// Visibility of the root object of a model.
        /// </summary>
        public abstract IModelVisibilityAccessor GetVisibilityAccessor(ModelStreamId id);

        /// <summary>
        /// Allocates the objects of a render data tree under the given id.
        /// </summary>
        protected abstract void CmdAllocate(RenderObjectId id, RenderObjectData data);

        /// <summary>
        /// Disposes the objects allocated under the given id.
        /// </summary>
        protected abstract void CmdDispose(RenderObjectId id);

        /// <summary>
        /// Shows or hides the objects allocated under the given id.
        /// </summary>
        protected abstract void CmdUpdateVisibility(RenderObjectId id, bool visibility);

        /// <summary>
        /// Work that must run on the main thread once per frame.
        /// </summary>
        public abstract void MainThreadUpKeep();

        /// <summary>
        /// Creates the objects of a render data tree, hidden, under the root of its model, and
        /// returns that model.
        /// </summary>
        public abstract IPresenterModel CreatePresenterObject(RenderObjectData renderObject);

        /// <summary>
        /// Destroys the objects created for a render data tree.
        /// </summary>
        public abstract void DestroyPresenterObject(RenderObjectData renderObject);

        /// <summary>
        /// Shows or hides the objects created for each render data tree.
        /// </summary>
        public abstract void ChangeVisibility(List<RenderObjectTransition> renderObjects);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool dispose);
    }
}
