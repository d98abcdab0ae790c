using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Decoding
{
    /// <summary>
    /// Collection of URIs.
    /// </summary>
    class UriCollection : IUriCollection
    {
        /// <summary> All the URIs. </summary>
        public IEnumerable<DataUri> Uris => m_Uris;

        readonly List<DataUri> m_Uris;

        /// <summary> Creates a collection of URIs. </summary>
        /// <param name="relativeUris"> The set of relative URI strings to watch after. </param>
        /// <param name="baseUri"> The base URI to which the relative URIs are resolved against. </param>
        public UriCollection(IEnumerable<string> relativeUris, Uri baseUri = null) :
            this(relativeUris?.Select(each => PathUtility.StringToUri(each, baseUri)))
        {
        }

        /// <summary> Creates a collection of URIs. </summary>
        /// <param name="relativeUris"> The set of relative URIs to watch after. </param>
        /// <param name="baseUri"> The base URI to which the relative URIs are resolved against. </param>
        public UriCollection(IEnumerable<Uri> relativeUris, Uri baseUri = null)
        {
            if (relativeUris == null)
            {
                m_Uris = new List<DataUri>();
                return;
            }

            if (baseUri == null)
            {
                m_Uris = relativeUris.Select(uri => new DataUri(uri)).ToList();
            }
            else
            {
                // Relative entries combine with the base; absolute entries keep their own host.
                m_Uris = relativeUris.Select(uri => new DataUri(new Uri(baseUri, uri))).ToList();
            }
        }

        /// <summary> Creates a collection out of a collection of URIs. </summary>
        /// <param name="uris"> The collection of URIs. </param>
        public UriCollection(IEnumerable<DataUri> uris)
        {
            // Null input gives an empty collection, never a null list.
            m_Uris = uris?.ToList() ?? new List<DataUri>();
        }

        /// <summary> Creates a collection of URIs for uncompressed streaming assets. </summary>
        /// <param name="relativeUris"> The set of relative URIs to watch after. </param>
        /// <param name="baseUri"> The base URI to which the relative URIs are resolved against. </param>
        public UriCollection(IEnumerable<string> relativeUris, string baseUri) :
            this(relativeUris, string.IsNullOrEmpty(baseUri) ? null : new Uri(baseUri))
        {
        }

        /// <inheritdoc cref="IEnumerable{T}.GetEnumerator"/>
        public IEnumerator<DataUri> GetEnumerator()
        {
            return m_Uris.GetEnumerator();
        }

        /// <inheritdoc cref="IEnumerable.GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <inheritdoc cref="IUriCollection.Count"/>
        public int Count() => m_Uris.Count;

        /// <inheritdoc cref="IUriCollection.HasContent"/>
        public bool HasContent()
        {
            // False when the list is empty or every entry has a null Uri.
            return m_Uris?.Exists(each => each.Uri != null) ?? false;
        }

        /// <inheritdoc cref="IUriCollection.GetBaseUri"/>
        public Uri GetBaseUri()
        {
            if (Uris == null)
            {
                return null;
            }

            foreach (var uri in Uris.Select(each => each.Uri))
            {
                if (uri == null)
                {
                    continue;
                }

                // Uri object may lose relative information based on initializer from when it was created.
                // Try to retain that and use the original string if necessary.
                if (!uri.IsAbsoluteUri && !string.IsNullOrEmpty(uri.OriginalString))
                {
                    // For "models/a.glb" this gives the relative URI "models".
                    return new Uri(Path.GetDirectoryName(uri.OriginalString), UriKind.Relative);
                }

                // Explicitly copy and append a /. to make sure the path ends in /, as a single dot at the end is
                // invalid for Unity Uri, but encodes the "Local Host" directory in HTTP Uri.
                return new Uri(uri, ".");
            }

            return null;
        }

        /// <inheritdoc cref="IUriCollection.GetRequiredResources"/>
        public ResourceRequest? GetRequiredResources()
        {
            // Sums the required resources of all entries; null when no entry has any.
            ResourceRequest? resourceRequest = null;
            var results = Uris
                .Select(uri => uri.RequiredResources)
                .Where(each => each != null);

            foreach (var result in results)
            {
                if (resourceRequest == null)
                {
                    resourceRequest = result;
                }
                else
                {
                    resourceRequest += result;
                }
            }

            return resourceRequest;
        }
    }
}
