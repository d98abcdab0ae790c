// Stand-in for the Cloud SDK's Common library: the id of one metadata instance.
using System;

namespace Unity.Cloud.Common
{
    /// <summary>
    /// Identifies one instance of a dataset's metadata; <see cref="None"/> is the empty id.
    /// </summary>
    public readonly struct InstanceId : IEquatable<InstanceId>
    {
        readonly string m_Value;

        public static InstanceId None { get; } = default;

        public InstanceId(string value)
        {
            m_Value = value;
        }

        public bool Equals(InstanceId other) => string.Equals(m_Value, other.m_Value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is InstanceId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;

        public static bool operator ==(InstanceId left, InstanceId right) => left.Equals(right);
        public static bool operator !=(InstanceId left, InstanceId right) => !left.Equals(right);
    }
}
