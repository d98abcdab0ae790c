/*
 * Wraps a hidden ApplicationLoop component on a dedicated GameObject that survives scene loads and
 * forwards subscriptions to it. Callers get a per-frame callback without placing any object in a
 * scene themselves.
 */
using System;
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming
{
    internal sealed class DefaultApplicationLoop : IObservableEvent, IDisposable
    {
        GameObject m_GameObject;
        readonly ApplicationLoop m_Loop;
        
        public DefaultApplicationLoop()
        {
            m_GameObject = new GameObject("DefaultSystemLoop");
            UnityEngine.Object.DontDestroyOnLoad(m_GameObject);
            m_GameObject.DisplayGameObject(false);

            m_Loop = m_GameObject.AddComponent<ApplicationLoop>();
        }

        public void Dispose()
        {
            // Destroying the GameObject removes the attached ApplicationLoop with it, which ends
            // its Update calls.
            UnityEngine.Object.Destroy(m_GameObject);
            m_GameObject = null;
        }
        
        public void Subscribe(Action action)
        {
            m_Loop.Subscribe(action);
        }
        
        public void Unsubscribe(Action action)
        {
            m_Loop.Unsubscribe(action);
        }
    }
}
