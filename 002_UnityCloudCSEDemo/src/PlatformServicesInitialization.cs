/*
 * Builds the shared platform services from the serialized credentials, then awaits the composite
 * authenticator's initialization before returning.
 */
using System.Threading.Tasks;
using Unity.Cloud.CSEDemo.Configuration;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Initializes platform services.
    /// </summary>
    public class PlatformServicesInitialization : MonoBehaviour
    {
        [Tooltip("Scriptable Object that contains a key and secret to authenticate as a service account.")]
        [SerializeField]
        ServiceAccountCredentials serviceAccountCredentials;

        /// <summary>
        /// Initializes platform services.
        /// </summary>
        public async Task Initialize()
        {
            PlatformServices.Create(serviceAccountCredentials);
            // InitializeAsync uses the authenticator that Create builds, so these two calls must
            // stay in this order.
            await PlatformServices.InitializeAsync();
        }
    }
}
