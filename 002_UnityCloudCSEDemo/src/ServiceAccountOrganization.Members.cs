using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.Identity;

namespace Unity.Cloud.CSEDemo
{
    public partial class ServiceAccountOrganization
    {
        /// <summary>
        /// Looks a member of the organization up through the service account, since a guest has no
        /// signed-in user.
        /// </summary>
        public async Task<IMemberInfo> GetMemberAsync(UserId userId)
        {
            var uri = PlatformServices.ServiceHostResolver.GetResolvedRequestUri($"/identity/v1/organizations/{Id}/members/{userId}");
            return await PlatformServices.ServiceAccountServiceHttpClient.GetJsonAsync<MemberInfo>(uri);
        }

        class MemberInfo : IMemberInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public UserId UserId => new UserId(Id);
        }
    }
}
