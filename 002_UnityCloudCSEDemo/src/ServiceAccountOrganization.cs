using Unity.Cloud.Common;
using Unity.Cloud.Identity;
using Unity.Cloud.Metadata;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides functionality to interact with a service account organization.
    /// </summary>
    public partial class ServiceAccountOrganization : IOrganization, IRoleProvider, IMemberInfoProvider, ICloudStorageInfoProvider
    {
        /// <summary>
        /// Gets the unique identifier of the organization.
        /// </summary>
        public OrganizationId Id { get; }

        /// <summary>
        /// Gets the name of the organization.
        /// </summary>
        public string Name => "CSE Demo Organization";

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceAccountOrganization"/> class.
        /// </summary>
        /// <param name="organizationId">The ID of the organization.</param>
        public ServiceAccountOrganization(string organizationId)
        {
            // The caller supplies the id string, while Name is fixed whatever the id is.
            Id = new OrganizationId(organizationId);
        }
    }
}
