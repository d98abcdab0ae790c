// Stand-in for part of the Unity engine: finding loaded objects by type (FindObjectsByType, FindAnyObjectByType).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public partial class Object
    {
        /// <summary>The components of type T on GameObjects of the scene (active ones only unless asked), in creation order or by instance id.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All)
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)
                {
                    continue;
                }

                if (go is T self)
                {
                    found.Add(self);
                }

                foreach (var component in go.ComponentsSnapshot())
                {
                    if (component is T match && !component.IsDestroyed)
                    {
                        found.Add(match);
                    }
                }
            }

            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()).ToArray() : found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }
}
