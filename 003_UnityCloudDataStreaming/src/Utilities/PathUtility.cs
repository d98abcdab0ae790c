using System;
using System.IO;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class PathUtility
    {
        internal static Uri StringToUri(string uri, Uri baseUri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }

            if (baseUri == null)
            {
                return StringToUri(uri);
            }

            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
            {
                return new Uri(baseUri, uri);
            }

            return new Uri(uri);
        }

        internal static Uri StringToUri(string uri)
        {
            // check if string is valid URL
            if (Uri.TryCreate(uri, UriKind.Absolute, out Uri finalUri))
            {
                return finalUri;
            }

            // try relative directory path
            try
            {
                return new Uri(Path.Combine(Application.streamingAssetsPath, uri));
            }
            catch
            {
                throw new System.IO.IOException($"Invalid relative directory: {uri} with base directory: {Application.streamingAssetsPath}");
            }
        }
    }
}
