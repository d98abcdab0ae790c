/*
 * Declares a lookup of a content type from a path, and a test of whether a content type is ASCII.
 */
namespace Unity.Cloud.DataStreaming.Provider
{
    interface IContentTypeGetter
    {
        string GetContentType(string path);
        bool IsAscii(string contentType);
    }
}
