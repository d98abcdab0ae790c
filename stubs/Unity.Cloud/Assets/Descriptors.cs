// Stand-in for the Cloud SDK's Assets library: descriptors locating projects, assets and datasets.
using System;
using Unity.Cloud.Common;

namespace Unity.Cloud.Assets
{
    public readonly struct ProjectDescriptor : IEquatable<ProjectDescriptor>
    {
        public OrganizationId OrganizationId { get; }
        public ProjectId ProjectId { get; }

        public ProjectDescriptor(OrganizationId organizationId, ProjectId projectId)
        {
            OrganizationId = organizationId;
            ProjectId = projectId;
        }

        public bool Equals(ProjectDescriptor other) => OrganizationId.Equals(other.OrganizationId) && ProjectId.Equals(other.ProjectId);
        public override bool Equals(object obj) => obj is ProjectDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(OrganizationId, ProjectId);
    }

    public readonly struct AssetDescriptor : IEquatable<AssetDescriptor>
    {
        public ProjectDescriptor ProjectDescriptor { get; }
        public OrganizationId OrganizationId => ProjectDescriptor.OrganizationId;
        public ProjectId ProjectId => ProjectDescriptor.ProjectId;
        public AssetId AssetId { get; }
        public AssetVersion AssetVersion { get; }

        public AssetDescriptor(ProjectDescriptor projectDescriptor, AssetId assetId, AssetVersion assetVersion)
        {
            ProjectDescriptor = projectDescriptor;
            AssetId = assetId;
            AssetVersion = assetVersion;
        }

        public bool Equals(AssetDescriptor other) => ProjectDescriptor.Equals(other.ProjectDescriptor) && AssetId.Equals(other.AssetId) && AssetVersion.Equals(other.AssetVersion);
        public override bool Equals(object obj) => obj is AssetDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(ProjectDescriptor, AssetId, AssetVersion);

        /// <summary>
        /// The service path of the asset version, e.g. "projects/{p}/assets/{a}/versions/{v}".
        /// </summary>
        internal string Path => $"projects/{ProjectId}/assets/{AssetId}/versions/{AssetVersion}";
    }

    public readonly struct DatasetDescriptor : IEquatable<DatasetDescriptor>
    {
        public AssetDescriptor AssetDescriptor { get; }
        public ProjectId ProjectId => AssetDescriptor.ProjectId;
        public AssetId AssetId => AssetDescriptor.AssetId;
        public AssetVersion AssetVersion => AssetDescriptor.AssetVersion;
        public DatasetId DatasetId { get; }

        public DatasetDescriptor(AssetDescriptor assetDescriptor, DatasetId datasetId)
        {
            AssetDescriptor = assetDescriptor;
            DatasetId = datasetId;
        }

        public bool Equals(DatasetDescriptor other) => AssetDescriptor.Equals(other.AssetDescriptor) && DatasetId.Equals(other.DatasetId);
        public override bool Equals(object obj) => obj is DatasetDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(AssetDescriptor, DatasetId);

        internal string Path => $"{AssetDescriptor.Path}/datasets/{DatasetId}";
    }

    public readonly struct FileDescriptor : IEquatable<FileDescriptor>
    {
        public DatasetDescriptor DatasetDescriptor { get; }
        public string Path { get; }

        public FileDescriptor(DatasetDescriptor datasetDescriptor, string path)
        {
            DatasetDescriptor = datasetDescriptor;
            Path = path;
        }

        public bool Equals(FileDescriptor other) => DatasetDescriptor.Equals(other.DatasetDescriptor) && Path == other.Path;
        public override bool Equals(object obj) => obj is FileDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(DatasetDescriptor, Path);
    }

    public readonly struct CollectionDescriptor : IEquatable<CollectionDescriptor>
    {
        public ProjectDescriptor ProjectDescriptor { get; }
        public string Path { get; }

        public CollectionDescriptor(ProjectDescriptor projectDescriptor, string path)
        {
            ProjectDescriptor = projectDescriptor;
            Path = path;
        }

        public bool Equals(CollectionDescriptor other) => ProjectDescriptor.Equals(other.ProjectDescriptor) && Path == other.Path;
        public override bool Equals(object obj) => obj is CollectionDescriptor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(ProjectDescriptor, Path);
    }
}
