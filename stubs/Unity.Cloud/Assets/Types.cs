// Stand-in for the Cloud SDK's Assets library: the values sent to and read from the Asset Manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Cloud.Common;

namespace Unity.Cloud.Assets
{
    public enum AssetType
    {
        Other,
        Model,
        Experience,
    }

    public enum AssetStatusAction
    {
        Queue,
        Validate,
        Publish,
    }

    /// <summary>
    /// Who created and last updated an asset, and when.
    /// </summary>
    public sealed class AuthoringInfo
    {
        public UserId CreatedBy { get; }
        public DateTime Created { get; }
        public UserId UpdatedBy { get; }
        public DateTime Updated { get; }

        public AuthoringInfo(UserId createdBy, DateTime created, UserId updatedBy, DateTime updated)
        {
            CreatedBy = createdBy;
            Created = created;
            UpdatedBy = updatedBy;
            Updated = updated;
        }
    }

    public sealed class AssetCreation
    {
        public string Name { get; }
        public AssetType Type { get; set; }
        public List<string> Tags { get; set; }

        public AssetCreation(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The changes to an asset; unset values are left as they are.
    /// </summary>
    public sealed class AssetUpdate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Tags { get; set; }

        public AssetUpdate(IAsset asset)
        {
        }
    }

    public sealed class FileCreation
    {
        public string Path { get; }

        public FileCreation(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// Filters the assets of a query: by name (<c>Any().Name.WithValue</c>) and by collection.
    /// </summary>
    public sealed class AssetSearchFilter
    {
        readonly AnyFilter m_Any = new AnyFilter();

        public CollectionFilter Collections { get; } = new CollectionFilter();

        public AnyFilter Any() => m_Any;

        internal bool Matches(AssetJson asset)
        {
            return (m_Any.Name.Value == null || m_Any.Name.Value.IsMatch(asset.Name ?? string.Empty)) &&
                (Collections.Path == null || asset.Collections.Contains(Collections.Path));
        }

        public sealed class AnyFilter
        {
            public NameFilter Name { get; } = new NameFilter();
        }

        public sealed class NameFilter
        {
            internal Regex Value { get; private set; }

            public void WithValue(Regex value)
            {
                Value = value;
            }
        }

        public sealed class CollectionFilter
        {
            internal string Path { get; private set; }

            public void WhereContains(string path)
            {
                Path = path;
            }
        }
    }
}
