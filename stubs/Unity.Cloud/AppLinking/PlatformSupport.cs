// Stand-in for the Cloud SDK's AppLinking.Runtime library: the platform support of browser sign-in, which the local
// sign-in stand-in does not use.
namespace Unity.Cloud.AppLinking.Runtime
{
    public interface IAuthenticationPlatformSupport
    {
    }

    public static class PlatformSupportFactory
    {
        public static IAuthenticationPlatformSupport GetAuthenticationPlatformSupport(object urlRedirectionInterceptor, object activateAppUrl, object processName, object hostUrl)
        {
            return new AuthenticationPlatformSupport();
        }

        sealed class AuthenticationPlatformSupport : IAuthenticationPlatformSupport
        {
        }
    }
}
