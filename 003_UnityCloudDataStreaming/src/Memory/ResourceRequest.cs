using System;

namespace Unity.Cloud.DataStreaming.Memory
{
    /// <summary>
    /// An amount of triangles, vertices and texels, requested from or held in a <see cref="IResourceLimiter"/>.
    /// </summary>
    internal readonly struct ResourceRequest : IEquatable<ResourceRequest>
    {
        public readonly long Triangles;
        public readonly long Vertices;
        public readonly long Texels;

        public ResourceRequest(long triangles, long vertices, long texels)
        {
            Triangles = triangles;
            Vertices = vertices;
            Texels = texels;
        }

        public static ResourceRequest operator +(ResourceRequest a, ResourceRequest b) => new ResourceRequest(a.Triangles + b.Triangles, a.Vertices + b.Vertices, a.Texels + b.Texels);
        public static ResourceRequest operator -(ResourceRequest a, ResourceRequest b) => new ResourceRequest(a.Triangles - b.Triangles, a.Vertices - b.Vertices, a.Texels - b.Texels);
        public static bool operator ==(ResourceRequest a, ResourceRequest b) => a.Equals(b);
        public static bool operator !=(ResourceRequest a, ResourceRequest b) => !a.Equals(b);

        public bool Equals(ResourceRequest other) => Triangles == other.Triangles && Vertices == other.Vertices && Texels == other.Texels;
        public override bool Equals(object obj) => obj is ResourceRequest other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Triangles, Vertices, Texels);
        public override string ToString() => $"({Triangles} triangles, {Vertices} vertices, {Texels} texels)";
    }
}
