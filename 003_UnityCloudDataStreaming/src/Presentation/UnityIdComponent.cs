/*
 * A MonoBehaviour that keeps a model stream id and its decoded id data on a GameObject.
 */
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    class UnityIdComponent : MonoBehaviour
    {
        public ModelStreamId ModelId { get; set; }
        public UnityIdData Data { get; set; }
    }
}
