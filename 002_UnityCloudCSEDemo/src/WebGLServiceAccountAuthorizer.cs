/*
 * Authorizes service account requests by adding the stored credentials string to each request's
 * headers under the Basic scheme, with no asynchronous work.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.CSEDemo.Configuration;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides authorization for support service accounts.
    /// </summary>
    public class WebGLServiceAccountAuthorizer : IServiceAuthorizer
    {
        readonly string _accountCredentials;
        readonly string _organizationId;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serviceAccountCredentials">The service account credentials.</param>
        public WebGLServiceAccountAuthorizer(ServiceAccountCredentials serviceAccountCredentials)
        {
            // The string is read once here, so later changes to the credentials asset do not reach
            // this authorizer.
            _accountCredentials = serviceAccountCredentials.Credentials;
        }

        /// <inheritdoc />
        public Task AddAuthorization(HttpHeaders headers)
        {
            ServiceHeaderUtils.AddAuthorization(headers, _accountCredentials, "Basic");
            // The header is already added, so a completed task is returned.
            return Task.CompletedTask;
        }
    }
}
