// Stand-in for part of the Unity engine: UnityEngine.Object (names, ids, Instantiate, Destroy at end of frame, Unity's null for destroyed objects) and HideFlags.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
        HideAndDontSave = HideInHierarchy | DontSave | NotEditable,
    }

    /// <summary>
    /// Base of everything the engine owns. A destroyed object stays a live C# reference but compares
    /// equal to null (and converts to false), as in the engine.
    /// </summary>
    public partial class Object
    {
        static int s_LastInstanceId;

        int m_InstanceId;
        string m_Name = string.Empty;

        public Object()
        {
            m_InstanceId = Interlocked.Increment(ref s_LastInstanceId);
        }

        /// <summary>True once the object has really been destroyed (not merely scheduled).</summary>
        internal bool IsDestroyed { get; private set; }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        /// <summary>Destroys the object at the end of the current frame of the player loop.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object once <paramref name="t"/> more seconds of game time have passed, at the end of that frame.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            PlayerLoop.ScheduleDestroy(obj, t);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>Marks a root GameObject (or a component's GameObject) to survive scene unloads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null)
            {
                return;
            }

            go.transform.root.gameObject.DontDestroyOnLoadFlag = true;
        }

        /// <summary>
        /// Copies an object. A GameObject is copied with its children and components; references
        /// between objects inside the copied hierarchy are pointed at their copies.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = Instantiate(original);
            var go = (copy as GameObject) ?? (copy as Component)?.gameObject;
            go?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            if (original is GameObject go)
            {
                return go.CloneHierarchy();
            }

            if (original is Component component)
            {
                var copy = component.gameObject.CloneHierarchy();
                var index = component.gameObject.IndexOfComponent(component);
                return copy.ComponentAt(index);
            }

            var clone = original.CloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        /// <summary>Memberwise copy with a fresh instance id; types holding buffers override it to copy them.</summary>
        internal virtual Object CloneObject()
        {
            var clone = (Object)MemberwiseClone();
            clone.m_InstanceId = Interlocked.Increment(ref s_LastInstanceId);
            clone.IsDestroyed = false;
            return clone;
        }

        /// <summary>Runs the destruction: GameObjects and components override this to call their lifecycle.</summary>
        internal virtual void DestroyNow()
        {
            IsDestroyed = true;
        }

        internal void MarkDestroyed()
        {
            IsDestroyed = true;
        }

        static bool IsNull(Object o) => o is null || o.IsDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            var xNull = IsNull(x);
            var yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>The same object, or null against a destroyed object (two destroyed objects stay distinct, so collections keep them apart).</summary>
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && IsDestroyed);

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";
    }
}
