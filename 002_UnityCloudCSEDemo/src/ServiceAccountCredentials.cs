using System.Text;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    [CreateAssetMenu(fileName = "ServiceAccountCredentials", menuName = "UC/Assets/Service Account Credentials")]
    public class ServiceAccountCredentials : ScriptableObject
    {
        // Key of the service account to log in to UC B2B with
        [SerializeField] private string serviceAccountKey;
        // Secret of the service account to log in to UC B2B with
        [SerializeField] private string serviceAccountSecret;

        /// <summary>
        /// Joins key and secret as "key:secret" and then Base64-encodes the UTF-8 bytes; for "a:b"
        /// the result is "YTpi".
        /// </summary>
        public string Credentials => ToBase64(serviceAccountKey + ":" + serviceAccountSecret);

        /// <summary>
        /// Encoding as UTF-8 keeps non-ASCII characters in the key or secret as multi-byte
        /// sequences rather than dropping them.
        /// </summary>
        private string ToBase64(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            return System.Convert.ToBase64String(bytes);
        }
    }
}
