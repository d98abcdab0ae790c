// Stand-in for part of the Unity engine: Mesh as data (vertices, normals, uvs, indices, sub-meshes, bounds, writable mesh data), MeshFilter, Renderer and MeshRenderer.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord1 = 5,
        TexCoord2 = 6,
        TexCoord3 = 7,
        TexCoord4 = 8,
        TexCoord5 = 9,
        TexCoord6 = 10,
        TexCoord7 = 11,
        BlendWeight = 12,
        BlendIndices = 13,
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    /// <summary>One vertex attribute: what it is, its component format and count, and its vertex stream.</summary>
    [Serializable]
    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        internal int ByteSize => dimension * FormatSize(format);

        internal static int FormatSize(VertexAttributeFormat format) => format switch
        {
            VertexAttributeFormat.Float32 => 4,
            VertexAttributeFormat.UInt32 => 4,
            VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 => 2,
            VertexAttributeFormat.UNorm16 => 2,
            VertexAttributeFormat.SNorm16 => 2,
            VertexAttributeFormat.UInt16 => 2,
            VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        };

        public bool Equals(VertexAttributeDescriptor other) => attribute == other.attribute && format == other.format && dimension == other.dimension && stream == other.stream;
        public override bool Equals(object obj) => obj is VertexAttributeDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(attribute, format, dimension, stream);
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    /// <summary>A range of the index buffer drawn with one material.</summary>
    [Serializable]
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }

    /// <summary>
    /// Geometry kept as plain arrays. Raw data written through <see cref="MeshData"/> is decoded
    /// into these arrays when applied: within each stream the attributes lie in the order given to
    /// SetVertexBufferParams, packed without padding.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly Vector4[][] m_Uvs = new Vector4[8][];
        int[] m_Indices = Array.Empty<int>();
        List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };

        public Mesh()
        {
            for (var i = 0; i < m_Uvs.Length; i++)
            {
                m_Uvs[i] = Array.Empty<Vector4>();
            }
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Bounds bounds { get; set; }

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        /// <summary>First texture coordinate channel (x, y).</summary>
        public Vector2[] uv
        {
            get => Array.ConvertAll(m_Uvs[0], v => new Vector2(v.x, v.y));
            set => m_Uvs[0] = Array.ConvertAll(value ?? Array.Empty<Vector2>(), v => new Vector4(v.x, v.y, 0, 0));
        }

        /// <summary>Sets texture coordinate channel <paramref name="channel"/> (0 to 7) from (x, y) values.</summary>
        public void SetUVs(int channel, Vector2[] uvs) =>
            m_Uvs[channel] = Array.ConvertAll(uvs ?? Array.Empty<Vector2>(), v => new Vector4(v.x, v.y, 0, 0));

        /// <summary>Fills <paramref name="uvs"/> with the (x, y) values of texture coordinate channel <paramref name="channel"/>.</summary>
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            foreach (var v in m_Uvs[channel])
            {
                uvs.Add(new Vector2(v.x, v.y));
            }
        }

        /// <summary>The indices of every triangle sub-mesh, in sub-mesh order, with base vertices added.</summary>
        public int[] triangles
        {
            get
            {
                var list = new List<int>();
                for (var i = 0; i < m_SubMeshes.Count; i++)
                {
                    if (m_SubMeshes[i].topology == MeshTopology.Triangles)
                    {
                        list.AddRange(GetIndices(i));
                    }
                }

                return list.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        /// <summary>Number of sub-meshes; added ones are empty, removed ones drop their indices' range.</summary>
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                while (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                }

                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new SubMeshDescriptor(m_Indices.Length, 0));
                }
            }
        }

        public SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes[index];

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > m_Indices.Length)
            {
                throw new ArgumentException("SetSubMesh: the index range lies outside the index buffer.");
            }

            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                desc = WithVertexRange(desc);
            }

            m_SubMeshes[index] = desc;
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indexCount;

        /// <summary>The sub-mesh's indices with its base vertex added.</summary>
        public int[] GetIndices(int submesh)
        {
            var desc = m_SubMeshes[submesh];
            var result = new int[desc.indexCount];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = m_Indices[desc.indexStart + i] + desc.baseVertex;
            }

            return result;
        }

        /// <summary>Replaces one sub-mesh's indices; the index buffer is rebuilt with every sub-mesh in order.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= subMeshCount)
            {
                throw new IndexOutOfRangeException($"SetIndices: sub-mesh {submesh} is out of range ({subMeshCount}).");
            }

            foreach (var index in indices)
            {
                if (index < 0 || index >= vertexCount)
                {
                    throw new ArgumentException($"SetIndices: index {index} is out of bounds (vertex count {vertexCount}).");
                }
            }

            var all = new List<int>();
            var subMeshes = new List<SubMeshDescriptor>();
            for (var i = 0; i < m_SubMeshes.Count; i++)
            {
                var part = i == submesh ? indices : GetIndices(i);
                var desc = new SubMeshDescriptor(all.Count, part.Length, i == submesh ? topology : m_SubMeshes[i].topology);
                all.AddRange(part);
                subMeshes.Add(desc);
            }

            m_Indices = all.ToArray();
            m_SubMeshes = subMeshes;
            for (var i = 0; i < m_SubMeshes.Count; i++)
            {
                m_SubMeshes[i] = WithVertexRange(m_SubMeshes[i]);
            }

            if (vertexCount > 0 && all.Count > 0)
            {
                // Unlike Unity, which leaves indexFormat as the caller set it, this stub switches
                // the mesh to UInt32 once the vertex count passes 65535, and never switches it
                // back to UInt16.
                indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : indexFormat;
            }

            RecalculateBounds();
        }

        /// <summary>Bounds of all vertices, and of each sub-mesh's vertices.</summary>
        public void RecalculateBounds()
        {
            bounds = BoundsOf(m_Vertices, 0, m_Vertices.Length);
            for (var i = 0; i < m_SubMeshes.Count; i++)
            {
                m_SubMeshes[i] = WithVertexRange(m_SubMeshes[i]);
            }
        }

        /// <summary>Smooth normals: each vertex gets the normalized sum of its triangles' face normals (clockwise front faces).</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            for (var s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles)
                {
                    continue;
                }

                var indices = GetIndices(s);
                for (var i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }

            for (var i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }

            m_Normals = sums;
        }

        SubMeshDescriptor WithVertexRange(SubMeshDescriptor desc)
        {
            if (desc.indexCount == 0)
            {
                desc.firstVertex = 0;
                desc.vertexCount = 0;
                desc.bounds = default;
                return desc;
            }

            int min = int.MaxValue, max = int.MinValue;
            for (var i = 0; i < desc.indexCount; i++)
            {
                var v = m_Indices[desc.indexStart + i] + desc.baseVertex;
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }

            desc.firstVertex = min;
            desc.vertexCount = max - min + 1;
            desc.bounds = BoundsOf(m_Vertices, min, Math.Min(desc.vertexCount, m_Vertices.Length - min));
            return desc;
        }

        static Bounds BoundsOf(Vector3[] points, int start, int count)
        {
            if (count <= 0)
            {
                return default;
            }

            var b = new Bounds(points[start], Vector3.zero);
            for (var i = start + 1; i < start + count; i++)
            {
                b.Encapsulate(points[i]);
            }

            return b;
        }

        internal override Object CloneObject()
        {
            var clone = (Mesh)base.CloneObject();
            clone.m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
            Array.Copy(m_Uvs, clone.m_Uvs, m_Uvs.Length);
            return clone;
        }

        /// <summary>Allocates <paramref name="meshCount"/> empty writable mesh data entries.</summary>
        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(meshCount);

        /// <summary>Decodes each entry into the matching mesh and disposes the array.</summary>
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            ApplyAndDisposeWritableMeshData(data, new[] { mesh }, flags);

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (meshes.Length != data.Length)
            {
                throw new ArgumentException($"ApplyAndDisposeWritableMeshData: {data.Length} mesh data entries for {meshes.Length} meshes.");
            }

            for (var i = 0; i < meshes.Length; i++)
            {
                meshes[i].Apply(data[i], flags);
            }

            data.Dispose();
        }

        void Apply(MeshData data, MeshUpdateFlags flags)
        {
            var store = data.Store;
            var count = store.VertexCount;
            m_Vertices = new Vector3[count];
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color>();
            for (var i = 0; i < m_Uvs.Length; i++)
            {
                m_Uvs[i] = Array.Empty<Vector4>();
            }

            foreach (var (descriptor, offset, stride) in store.Layout())
            {
                var bytes = store.Streams[descriptor.stream].Bytes;
                var values = new Vector4[count];
                for (var v = 0; v < count; v++)
                {
                    values[v] = VertexDecoding.Read(bytes, v * stride + offset, descriptor);
                }

                switch (descriptor.attribute)
                {
                    case VertexAttribute.Position:
                        m_Vertices = Array.ConvertAll(values, x => (Vector3)x);
                        break;
                    case VertexAttribute.Normal:
                        m_Normals = Array.ConvertAll(values, x => (Vector3)x);
                        break;
                    case VertexAttribute.Tangent:
                        m_Tangents = values;
                        break;
                    case VertexAttribute.Color:
                        m_Colors = Array.ConvertAll(values, x => descriptor.dimension < 4 ? new Color(x.x, x.y, x.z, 1) : (Color)x);
                        break;
                    // Bone weights and bone indices are decoded and then dropped, so the applied
                    // mesh keeps no skinning data, unlike Unity, which stores them with the mesh.
                    case VertexAttribute.BlendWeight:
                    case VertexAttribute.BlendIndices:
                        break;
                    default:
                        m_Uvs[descriptor.attribute - VertexAttribute.TexCoord0] = values;
                        break;
                }
            }

            indexFormat = store.IndexFormat;
            // The indices are kept as written, with no check against the vertex count, whatever
            // the flags say; Unity checks them unless DontValidateIndices is set.
            m_Indices = VertexDecoding.ReadIndices(store.Indices?.Bytes ?? Array.Empty<byte>(), store.IndexCount, store.IndexFormat);
            m_SubMeshes = new List<SubMeshDescriptor>(store.SubMeshes);
            for (var i = 0; i < m_SubMeshes.Count; i++)
            {
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
                {
                    m_SubMeshes[i] = WithVertexRange(m_SubMeshes[i]);
                }
            }
        }

        /// <summary>Entries of writable mesh data; each is applied to one mesh.</summary>
        public struct MeshDataArray : IDisposable
        {
            MeshData.Storage[] m_Stores;

            internal MeshDataArray(int count)
            {
                m_Stores = new MeshData.Storage[count];
                for (var i = 0; i < count; i++)
                {
                    m_Stores[i] = new MeshData.Storage();
                }
            }

            public int Length => m_Stores?.Length ?? 0;

            public MeshData this[int index] => new MeshData(m_Stores[index]);

            public void Dispose()
            {
                if (m_Stores == null)
                {
                    return;
                }

                foreach (var store in m_Stores)
                {
                    store.Release();
                }

                m_Stores = null;
            }
        }

        /// <summary>Raw vertex and index buffers of one mesh, written by the caller before they are applied.</summary>
        public struct MeshData
        {
            internal sealed class Storage
            {
                public int VertexCount;
                public VertexAttributeDescriptor[] Attributes = Array.Empty<VertexAttributeDescriptor>();
                public NativeBuffer[] Streams = Array.Empty<NativeBuffer>();
                public int IndexCount;
                public IndexFormat IndexFormat;
                public NativeBuffer Indices;
                public List<SubMeshDescriptor> SubMeshes = new List<SubMeshDescriptor>();

                public int Stride(int stream)
                {
                    var stride = 0;
                    foreach (var a in Attributes)
                    {
                        if (a.stream == stream)
                        {
                            stride += a.ByteSize;
                        }
                    }

                    return stride;
                }

                public IEnumerable<(VertexAttributeDescriptor descriptor, int offset, int stride)> Layout()
                {
                    var offsets = new int[Streams.Length];
                    foreach (var a in Attributes)
                    {
                        yield return (a, offsets[a.stream], Stride(a.stream));
                        offsets[a.stream] += a.ByteSize;
                    }
                }

                public void Release()
                {
                    foreach (var s in Streams)
                    {
                        s.Unpin();
                    }

                    Indices?.Unpin();
                }
            }

            internal MeshData(Storage store)
            {
                Store = store;
            }

            internal Storage Store { get; }

            public int vertexCount => Store.VertexCount;

            public int subMeshCount
            {
                get => Store.SubMeshes.Count;
                set
                {
                    while (Store.SubMeshes.Count > value)
                    {
                        Store.SubMeshes.RemoveAt(Store.SubMeshes.Count - 1);
                    }

                    while (Store.SubMeshes.Count < value)
                    {
                        Store.SubMeshes.Add(new SubMeshDescriptor(0, 0));
                    }
                }
            }

            /// <summary>Sizes the vertex streams; each holds vertexCount vertices of its attributes, packed in the order given.</summary>
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                var streamCount = 0;
                foreach (var a in attributes)
                {
                    if (a.stream < 0 || a.stream > 3)
                    {
                        throw new ArgumentException($"SetVertexBufferParams: stream {a.stream} is out of range.");
                    }

                    streamCount = Math.Max(streamCount, a.stream + 1);
                }

                Store.VertexCount = vertexCount;
                Store.Attributes = (VertexAttributeDescriptor[])attributes.Clone();
                Store.Streams = new NativeBuffer[streamCount];
                for (var s = 0; s < streamCount; s++)
                {
                    Store.Streams[s] = new NativeBuffer(new byte[vertexCount * Store.Stride(s)]);
                }
            }

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                var buffer = Store.Streams[stream];
                return new NativeArray<T>(buffer, 0, buffer.Bytes.Length / ElementSize<T>.Value);
            }

            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                Store.IndexCount = indexCount;
                Store.IndexFormat = format;
                Store.Indices = new NativeBuffer(new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)]);
            }

            public NativeArray<T> GetIndexData<T>() where T : struct
            {
                var buffer = Store.Indices ?? new NativeBuffer(Array.Empty<byte>());
                return new NativeArray<T>(buffer, 0, buffer.Bytes.Length / ElementSize<T>.Value);
            }

            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            {
                if (desc.indexStart < 0 || desc.indexStart + desc.indexCount > Store.IndexCount)
                {
                    throw new ArgumentException("SetSubMesh: the index range lies outside the index buffer.");
                }

                Store.SubMeshes[index] = desc;
            }
        }
    }

    /// <summary>Decodes packed vertex components and indices (little-endian).</summary>
    static class VertexDecoding
    {
        public static Vector4 Read(byte[] bytes, int offset, VertexAttributeDescriptor descriptor)
        {
            var size = VertexAttributeDescriptor.FormatSize(descriptor.format);
            var result = new Vector4();
            for (var c = 0; c < descriptor.dimension && c < 4; c++)
            {
                var value = ReadComponent(bytes, offset + c * size, descriptor.format);
                switch (c)
                {
                    case 0: result.x = value; break;
                    case 1: result.y = value; break;
                    case 2: result.z = value; break;
                    default: result.w = value; break;
                }
            }

            return result;
        }

        static float ReadComponent(byte[] b, int o, VertexAttributeFormat format) => format switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, o),
            VertexAttributeFormat.Float16 => HalfToFloat(BitConverter.ToUInt16(b, o)),
            VertexAttributeFormat.UNorm8 => b[o] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max((sbyte)b[o] / 127f, -1f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, o) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(BitConverter.ToInt16(b, o) / 32767f, -1f),
            VertexAttributeFormat.UInt8 => b[o],
            VertexAttributeFormat.SInt8 => (sbyte)b[o],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(b, o),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(b, o),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(b, o),
            VertexAttributeFormat.SInt32 => BitConverter.ToInt32(b, o),
            _ => 0f,
        };

        static float HalfToFloat(ushort h)
        {
            var sign = (h >> 15) != 0 ? -1f : 1f;
            var exponent = (h >> 10) & 0x1F;
            var mantissa = h & 0x3FF;
            if (exponent == 0)
            {
                return sign * mantissa * (float)Math.Pow(2, -24);
            }

            if (exponent == 31)
            {
                return mantissa == 0 ? sign * float.PositiveInfinity : float.NaN;
            }

            return sign * (1 + mantissa / 1024f) * (float)Math.Pow(2, exponent - 15);
        }

        public static int[] ReadIndices(byte[] bytes, int count, IndexFormat format)
        {
            var result = new int[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = format == IndexFormat.UInt16 ? BitConverter.ToUInt16(bytes, i * 2) : (int)BitConverter.ToUInt32(bytes, i * 4);
            }

            return result;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer on the same GameObject draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws nothing in the stand-in; keeps its materials, enabled state and world bounds.</summary>
    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }

                m_Materials[0] = value;
            }
        }

        /// <summary>Local bounds of what is drawn; a renderer without geometry has empty bounds.</summary>
        internal virtual Bounds LocalBounds => default;

        /// <summary>World-space box around the local bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var matrix = transform.localToWorldMatrix;
                var result = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
                var e = local.extents;
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(matrix.MultiplyPoint3x4(corner));
                }

                return result;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }
    }
}
