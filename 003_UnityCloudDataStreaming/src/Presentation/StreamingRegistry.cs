/*
 * Process-wide static list of streamed root game objects. AddRoot allows duplicates, while
 * ReleaseRoot skips null or destroyed objects and removes only the first match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    internal static class StreamingRegistry
    {
        public static readonly List<GameObject> Roots = new List<GameObject>();

        public static void AddRoot(GameObject root)
        {
            Roots.Add(root);
        }

        public static void ReleaseRoot(GameObject root)
        {
            if (root != null)
            {
                Roots.Remove(root);
            }
        }
    }
}
