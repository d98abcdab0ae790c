using System.Collections;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Decoding
{
    /// <summary>
    /// Represents the streaming metadata for a <see cref="GameObject"/>.
    /// </summary>
    class StreamingMetadata : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Keys are namespaced strings; values are stored boxed and read back only when their
        /// runtime type matches.
        /// </summary>
        readonly Dictionary<string, object> m_Properties;

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamingMetadata"/> class.
        /// </summary>
        public StreamingMetadata() : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamingMetadata"/> class.
        /// </summary>
        /// <param name="properties">The properties to add.</param>
        public StreamingMetadata(IEnumerable<KeyValuePair<string, object>> properties)
        {
            // A non-null source is copied, so later changes to it do not affect this instance;
            // duplicate keys in the source make the copy throw.
            m_Properties = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamingMetadata"/> class.
        /// </summary>
        public StreamingMetadata(NodeId nodeId, DoubleBounds bounds, float geometricError) : this()
        {
            SetNodeId(nodeId);
            SetBounds(bounds);
            SetGeometricError(geometricError);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamingMetadata"/> class with a <see cref="INodeDataReader"/> and a node id.
        /// </summary>
        /// <param name="nodeId">The Node id.</param>
        /// <param name="getter">The <see cref="INodeDataReader"/> to get the data from.</param>
        public StreamingMetadata(NodeId nodeId, INodeDataReader getter) : this(nodeId, getter.GetBounds(nodeId), getter.GetGeometricError(nodeId))
        {
        }

        /// <summary>
        /// Try to get the boundaries of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="bounds">The boundaries that was retrieved, if it was stored.</param>
        /// <returns><see langword="true" /> if boundaries were retrieved; otherwise, <see langword="false" />.</returns>
        public bool TryGetBounds(out SerializableDoubleBounds bounds)
        {
            return TryGetValue(MetadataKeys.Bounds, out bounds);
        }

        /// <summary>
        /// Try to get the geometric error of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="geometricError">The geometric error that was retrieved, if it was stored.</param>
        /// <returns><see langword="true" /> if the geometric error was retrieved; otherwise, <see langword="false" />.</returns>
        public bool TryGetGeometricError(out float geometricError)
        {
            return TryGetValue(MetadataKeys.GeometricError, out geometricError);
        }

        /// <summary>
        /// Try to get the <see cref="NodeId"/> of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="nodeId">The <see cref="NodeId"/> that was retrieved, if it was stored.</param>
        /// <returns><see langword="true" /> if the <see cref="NodeId"/> was retrieved; otherwise, <see langword="false" />.</returns>
        public bool TryGetNodeId(out NodeId nodeId)
        {
            return TryGetValue(MetadataKeys.NodeId, out nodeId);
        }

        /// <summary>
        /// Try to get the punctual light data of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="data">The <see cref="PunctualLightData"/> that was retrieved, if it was stored.</param>
        /// <returns><see langword="true" /> if the punctual light data was retrieved; otherwise, <see langword="false" />.</returns>
        public bool TryGetPunctualLightData(out PunctualLightData data)
        {
            return TryGetValue(MetadataKeys.PunctualLightData, out data);
        }

        /// <summary>
        /// Returns false with a default value both when the key is absent and when the stored value
        /// is of another type; for example, a double stored under the geometric error key reads as
        /// missing.
        /// </summary>
        bool TryGetValue<T>(string key, out T data)
        {
            if (m_Properties.TryGetValue(key, out var value) && value is T tValue)
            {
                data = tValue;
                return true;
            }

            data = default;
            return false;
        }

        /// <summary>
        /// Set the <see cref="NodeId"/> of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="nodeId">The <see cref="NodeId"/> to store.</param>
        public void SetNodeId(NodeId nodeId)
        {
            m_Properties[MetadataKeys.NodeId] = nodeId;
        }

        /// <summary>
        /// Set the boundaries of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="bounds">The boundaries to store.</param>
        public void SetBounds(DoubleBounds bounds)
        {
            // Stored in serializable form, so TryGetBounds must read SerializableDoubleBounds, not
            // DoubleBounds.
            m_Properties[MetadataKeys.Bounds] = (SerializableDoubleBounds)bounds;
        }

        /// <summary>
        /// Set the geometric error of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="geometricError">The geometric error to store.</param>
        public void SetGeometricError(float geometricError)
        {
            // Stored boxed as float; TryGetGeometricError matches only that exact type.
            m_Properties[MetadataKeys.GeometricError] = geometricError;
        }

        /// <summary>
        /// Set the punctual light data of the <see cref="GameObject"/>.
        /// </summary>
        /// <param name="data">The <see cref="PunctualLightData"/> to store.</param>
        public void SetPunctualLightData(PunctualLightData data)
        {
            m_Properties[MetadataKeys.PunctualLightData] = data;
        }

        ///<inheritdoc cref="IEnumerable{T}.GetEnumerator"/>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumerates the live dictionary, so setting a value while enumerating throws.
            return m_Properties.GetEnumerator();
        }

        ///<inheritdoc cref="IEnumerable.GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
