using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// UnityEngine.MonoBehaviour implementation that shuts down the <see cref="PlatformServices"/> at the end of execution.
    /// Will be called after all other <see cref="MonoBehaviour"/> objects are destroyed.
    /// </summary>
    [DefaultExecutionOrder(int.MaxValue)]
    public class PlatformServicesShutdown : MonoBehaviour
    {
        /// <summary>
        /// The maximum execution order makes this run after other behaviours' OnDestroy, so they
        /// can still use the services while unsubscribing.
        /// </summary>
        void OnDestroy()
        {
            PlatformServices.Shutdown();
        }
    }
}
