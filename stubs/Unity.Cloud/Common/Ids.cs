// Stand-in for the Cloud SDK's Common library: the ids of organizations, projects, assets, versions and datasets.
using System;

namespace Unity.Cloud.Common
{
    public readonly struct OrganizationId : IEquatable<OrganizationId>
    {
        readonly string m_Value;
        public OrganizationId(string value) { m_Value = value; }
        public bool Equals(OrganizationId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is OrganizationId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }

    public readonly struct ProjectId : IEquatable<ProjectId>
    {
        readonly string m_Value;
        public ProjectId(string value) { m_Value = value; }
        public bool Equals(ProjectId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is ProjectId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }

    public readonly struct AssetId : IEquatable<AssetId>
    {
        readonly string m_Value;
        public AssetId(string value) { m_Value = value; }
        public bool Equals(AssetId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is AssetId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }

    public readonly struct AssetVersion : IEquatable<AssetVersion>
    {
        readonly string m_Value;
        public AssetVersion(string value) { m_Value = value; }
        public bool Equals(AssetVersion other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is AssetVersion other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }

    public readonly struct DatasetId : IEquatable<DatasetId>
    {
        readonly string m_Value;
        public DatasetId(string value) { m_Value = value; }
        public bool Equals(DatasetId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is DatasetId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }

    public readonly struct UserId : IEquatable<UserId>
    {
        readonly string m_Value;
        public UserId(string value) { m_Value = value; }
        public bool Equals(UserId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is UserId other && Equals(other);
        public override int GetHashCode() => m_Value?.GetHashCode() ?? 0;
        public override string ToString() => m_Value ?? string.Empty;
    }
}
