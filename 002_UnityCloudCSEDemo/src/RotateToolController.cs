/*
 * Switches the TransformGizmo on the main camera to rotate mode once, in Start, and logs an error
 * if the camera has no gizmo. Opening and closing the tool only raise the base class events for UI
 * listeners.
 */
using Unity.Cloud.DataStreaming.Runtime;
using RuntimeGizmos;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    public class RotateToolController : StreamToolControllerBase
    {
        private TransformGizmo m_TransformGizmo;
        
        void Start()
        {
            m_TransformGizmo = Camera.main?.GetComponent<TransformGizmo>();
            if (m_TransformGizmo)
            {
                m_TransformGizmo.SetType(TransformType.Rotate);
            }
            else
            {
                Debug.LogError("TransformGizmo component not found on main camera.");
            }
        }

        public override void OnToolOpened()
        {
            onToolOpened?.Invoke();
        }

        public override void OnToolClosed()
        {
            onToolClosed?.Invoke();
        }
    }
}
