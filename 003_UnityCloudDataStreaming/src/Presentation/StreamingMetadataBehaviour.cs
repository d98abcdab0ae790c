/*
 * Unity component that holds a StreamingMetadata value; an empty AddComponentMenu path hides it
 * from the Add Component menu.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using UnityEngine;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace Unity.Cloud.DataStreaming.Presentation
{
    [AddComponentMenu("")]
    internal class StreamingMetadataBehaviour : MonoBehaviour
    {
        public StreamingMetadata Metadata { get; set; }
    }
}
