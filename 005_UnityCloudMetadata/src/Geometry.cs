using System;
using System.Linq;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents the metadata associated with a geometry, including spatial data and related payloads.
    /// </summary>
    /// <remarks>
    /// This class is primarily intended as a data container for geometry-related metadata retrieved from an HTTP source.
    /// It may be subject to behavior changes in the future, especially as retrieval mechanisms evolve. <br />
    /// It is strongly recommended not to instantiate or rely heavily upon this class in its current state to avoid future breaking changes.
    /// </remarks>
    public class Geometry
    {
        /// <summary>
        /// Converts from glTF to Unity axes by negating Z.
        /// </summary>
        static readonly double4x4 k_ToUnityFromGltf = new (1, 0, 0, 0, 0, 1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1);
        /// <summary>
        /// Negates X to undo the glTFast convention before the Unity conversion is applied.
        /// </summary>
        static readonly double4x4 k_ToGltfFromGltfast = new (-1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public double4x4 WorldTransform { get; }
        public DoubleBounds BoundingBox { get; }
        public GeometryPayload Payload { get; }

        /// <summary>
        /// Every section is optional: a missing or wrongly typed node leaves that property at its
        /// default (zero matrix, default bounds, null payload).
        /// </summary>
        internal Geometry(MetadataObject metadataObject)
        {
            if (metadataObject.TryGetValue("worldTransform", out var node) && node is MetadataArray array)
            {
                // Assumes at least 16 numeric entries; fewer throws IndexOutOfRangeException, and
                // a non-numeric entry throws from ToNumber.
                var values = array.Select((y) => y.ToNumber()).ToArray();

                // The array is read column-major, so values[12..14] land in the fourth column as
                // the translation.
                WorldTransform = new double4x4
                (
                    values[0], values[4], values[8], values[12],
                    values[1], values[5], values[9], values[13],
                    values[2], values[6], values[10], values[14],
                    values[3], values[7], values[11], values[15]
                );

                // Order matters: the glTFast fix is applied on the right (first to points), then
                // the glTF-to-Unity flip on the left.
                WorldTransform = math.mul(math.mul(k_ToUnityFromGltf, WorldTransform), k_ToGltfFromGltfast);
            }

            if (metadataObject.TryGetValue("boundingBox", out node) && node is MetadataArray boundingBoxArray)
            {
                var values = boundingBoxArray.Select((y) => y.ToNumber()).ToArray();
                // Assumes at least 12 entries: the first three are the center with Z negated for
                // Unity, and entries 3, 7 and 11 are half-extents, doubled to give size. For
                // example, half-extents of 1, 2 and 3 give a size of 2, 4 and 6.
                BoundingBox = new DoubleBounds(new double3(values[0], values[1], -values[2]), new double3(values[3], values[7], values[11]) * 2);
            }

            if (metadataObject.TryGetValue("content", out node) && node is MetadataObject contentObject)
            {
                string uri = string.Empty;
                // -1 marks an offset or length that the response did not provide.
                long offset = -1;
                long length = -1;

                if (contentObject.TryGetValue("uri", out node))
                {
                    if (node is MetadataValue value)
                    {
                        // Strips every "..\" segment from the URI, not only a leading one.
                        uri = value.ToString().Replace(@"..\", string.Empty);
                    }
                }

                if (contentObject.TryGetValue("range", out node))
                {
                    if (node is MetadataObject byteRange)
                    {
                        if (byteRange.TryGetValue("offset", out node))
                        {
                            if (node is MetadataValue value)
                            {
                                // Convert.ToInt64 throws if the value is null or not numeric.
                                offset = value.ConvertTo((obj) => Convert.ToInt64(obj));
                            }
                        }

                        if (byteRange.TryGetValue("length", out node))
                        {
                            if (node is MetadataValue value)
                            {
                                length = value.ConvertTo((obj) => Convert.ToInt64(obj));
                            }
                        }
                    }
                }

                // A content object always yields a payload, even when the URI and range are
                // absent.
                Payload = new GeometryPayload(uri, offset, length);
            }
        }
    }
}
