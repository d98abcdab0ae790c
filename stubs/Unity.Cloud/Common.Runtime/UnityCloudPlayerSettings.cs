// Stand-in for the Cloud SDK's Common.Runtime library: the player's cloud settings, giving the app id.
using Unity.Cloud.Common;

namespace Unity.Cloud.Common.Runtime
{
    public sealed class UnityCloudPlayerSettings : IAppIdProvider
    {
        public static UnityCloudPlayerSettings Instance { get; } = new UnityCloudPlayerSettings();

        public AppId GetAppId() => new AppId("cse-demo");
    }
}
