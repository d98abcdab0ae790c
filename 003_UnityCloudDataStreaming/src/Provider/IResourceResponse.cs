/*
 * Declares a disposable response with an error string and a success flag. Its content is read
 * asynchronously as bytes or a string, and all three content getters may return null.
 */
using System;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Provider
{
    interface IResourceResponse : IDisposable
    {
        string Error { get; }
        bool IsSuccessStatusCode { get; }

        Task<byte[]?> GetContentAsByteAsync();
        Task<string?> GetContentAsStringAsync();
        string? GetContentType();
    }
}
