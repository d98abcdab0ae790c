/*
 * Wraps a mask updater and forwards highlight, visibility, modifier and render-object calls to it.
 * Calls that change highlight, visibility or the set of modifiers then ask the expansion provider
 * for a forced refresh. The refresh comes after the call is forwarded, so the wrapped updater's
 * state has already changed when it is requested. Calls made through the IInstanceUpdater
 * interface are not forwarded and throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Processing;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    internal class FilteringInterceptor : IMaskUpdater, IInstanceUpdater, IInstanceModifierCollection
    {
        /// <summary>
        /// Owned here, since Dispose disposes it; every forwarded call goes to this instance.
        /// </summary>
        readonly IMaskUpdater m_MaskUpdater;
        /// <summary>
        /// Only used to request ForceRefresh; this class does not dispose it.
        /// </summary>
        readonly IExpansionProvider m_ExpansionProvider;

        public FilteringInterceptor(IMaskUpdater maskUpdater, IExpansionProvider expansionProvider)
        {
            m_MaskUpdater = maskUpdater;
            m_ExpansionProvider = expansionProvider;
        }

        public void Dispose()
        {
            m_MaskUpdater.Dispose();
        }

        public void SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight)
        {
            m_MaskUpdater.SetHighlight(modelStreamId, instances, highlight);
            
            // Instances can be hidden, so refresh Expansion state will ensure updates to hidden visibilities
            m_ExpansionProvider.ForceRefresh();
        }

        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility)
        {
            m_MaskUpdater.SetVisibility(modelStreamId, instances, visibility);
            
            // Instances can be hidden, so refresh Expansion state will ensure updates to hidden visibilities
            m_ExpansionProvider.ForceRefresh();
        }

        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Action completed)
        {
            m_MaskUpdater.SetVisibility(modelStreamId, instances, visibility, completed);
            
            // Instances can be hidden, so refresh Expansion state will ensure updates to hidden visibilities
            m_ExpansionProvider.ForceRefresh();
        }

        public void Add(InstanceModifier modifier)
        {
            m_MaskUpdater.Add(modifier);
            // The modifier is registered with the wrapped updater first and then handed this
            // interceptor as its instance updater, so a modifier reaching its updater gets this
            // object and its explicit IInstanceUpdater members.
            modifier.SetInstanceUpdater(this);
            
            // Instances can be hidden, so refresh Expansion state will ensure updates to hidden visibilities
            m_ExpansionProvider.ForceRefresh();
        }

        public void Remove(InstanceModifier modifier)
        {
            // Unlike Add, the modifier's instance updater is left as it was.
            m_MaskUpdater.Remove(modifier);
            
            // Instances can be hidden, so refresh Expansion state will ensure updates to hidden visibilities
            m_ExpansionProvider.ForceRefresh();
        }

        /// <summary>
        /// Render-object changes and mask updates pass straight through, with no expansion refresh.
        /// </summary>
        public void AddRenderObject(RenderObjectData renderObject)
        {
            m_MaskUpdater.AddRenderObject(renderObject);
        }

        public void RemoveRenderObject(RenderObjectData renderObject)
        {
            m_MaskUpdater.RemoveRenderObject(renderObject);
        }

        public Task<IMaskSwapper> UpdateMasksAsync(List<RenderObjectTransition> renderObjects, CancellationToken token)
        {
            return m_MaskUpdater.UpdateMasksAsync(renderObjects, token);
        }

        /// <summary>
        /// Every IInstanceUpdater member here throws NotSupportedException. These members can only
        /// be reached through an IInstanceUpdater reference, such as the one handed to modifiers in
        /// Add. None of them reach the wrapped updater.
        /// </summary>
        void IInstanceUpdater.OnLoad(RenderObjectId id, RenderObjectData data)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.OnUnload(RenderObjectId id)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.OnUpdateVisibility(RenderObjectId id, bool visibility)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.Update(ModelStreamId id)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight, Func<Task> func)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Func<Task> func)
        {
            throw new NotSupportedException();
        }
    }
}
