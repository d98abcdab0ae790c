/*
 * A MonoBehaviour hidden from the component menu that relays Unity's per-frame Update to
 * subscribed actions, through an ObservableEvent that does not run an action when it subscribes.
 */
using System;
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming
{
    [AddComponentMenu("")]
    class ApplicationLoop : MonoBehaviour, IObservableEvent
    {
        // This event is invoked during the Update of the MonoBehaviour
        readonly ObservableEvent m_Updated = new(false);

        void Update()
        {
            // Each subscriber runs in its own try/catch, so an action that throws is logged and
            // the others still run.
            m_Updated.Invoke();
        }

        public void Subscribe(Action action)
        {
            m_Updated.Subscribe(action);
        }

        public void Unsubscribe(Action action)
        {
            m_Updated.Unsubscribe(action);
        }
    }
}
