// Stand-in for the Cloud SDK's Common library: errors answered by a service.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Unity.Cloud.Common
{
    /// <summary>
    /// A service answered with an error status.
    /// </summary>
    public class ServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public ServiceException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Throws <see cref="NotFoundException"/> for a 404 and <see cref="ServiceException"/> for any other failure.
        /// </summary>
        public static async Task ThrowIfFailedAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            var message = $"{(int)response.StatusCode} {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {await response.Content.ReadAsStringAsync()}";
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException(message);
            throw new ServiceException(response.StatusCode, message);
        }
    }

    /// <summary>
    /// The requested resource does not exist.
    /// </summary>
    public class NotFoundException : ServiceException
    {
        public NotFoundException(string message) : base(HttpStatusCode.NotFound, message)
        {
        }
    }
}
