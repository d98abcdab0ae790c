// Stand-in for part of the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject, with activation and the lifecycle calls of PlayerLoop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A named node of the scene: a Transform plus components. Active in the hierarchy when it and
    /// every parent are active; components get Awake/OnEnable when that becomes true and OnDisable
    /// when it stops being true.
    /// </summary>
    public sealed class GameObject : Object
    {
        static readonly List<GameObject> s_All = new List<GameObject>();

        readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        bool m_ActiveInHierarchy = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tag = "Untagged";
            transform = Transform.CreateForGameObject();
            AttachComponent(transform);
            lock (s_All)
            {
                s_All.Add(this);
            }

            foreach (var type in components)
            {
                AddComponent(type);
            }
        }

        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        internal static List<GameObject> All
        {
            get
            {
                lock (s_All)
                {
                    return new List<GameObject>(s_All);
                }
            }
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        public string tag { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveInHierarchy && !IsDestroyed;

        internal bool DontDestroyOnLoadFlag { get; set; }

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }

            m_ActiveSelf = value;
            RefreshActivation();
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; when the GameObject is active its Awake and OnEnable run before this returns.</summary>
        public Component AddComponent(Type componentType)
        {
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException($"AddComponent: {componentType} is not a concrete Component type.");
            }

            if (componentType == typeof(Transform))
            {
                return transform;
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            if (activeInHierarchy)
            {
                Lifecycle.Activate(component);
            }

            return component;
        }

        void AttachComponent(Component component)
        {
            component.Attach(this);
            m_Components.Add(component);
        }

        internal void DetachComponent(Component component) => m_Components.Remove(component);

        internal int IndexOfComponent(Component component) => m_Components.IndexOf(component);

        internal Component ComponentAt(int index) => m_Components[index];

        internal List<Component> ComponentsSnapshot() => new List<Component>(m_Components);

        public T GetComponent<T>()
        {
            foreach (var component in m_Components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in m_Components)
            {
                if (type.IsInstanceOfType(component) && !component.IsDestroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var component in m_Components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    results.Add(match);
                }
            }
        }

        /// <summary>First match on this GameObject or below it, depth first; inactive ones only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }

            var own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            foreach (var child in transform.ChildrenSnapshot())
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive);
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (var component in m_Components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    list.Add(match);
                }
            }

            foreach (var child in transform.ChildrenSnapshot())
            {
                child.gameObject.CollectInChildren(list, includeInactive);
            }
        }

        /// <summary>Recomputes activeInHierarchy for this GameObject and below, running Awake/OnEnable/OnDisable where it changed.</summary>
        internal void RefreshActivation()
        {
            if (IsDestroyed)
            {
                return;
            }

            var parent = transform.parent;
            var active = m_ActiveSelf && (parent == null || parent.gameObject.m_ActiveInHierarchy);
            m_ActiveInHierarchy = active;
            foreach (var component in ComponentsSnapshot())
            {
                if (component.IsDestroyed)
                {
                    continue;
                }

                if (active)
                {
                    Lifecycle.Activate(component);
                }
                else
                {
                    Lifecycle.Deactivate(component);
                }
            }

            foreach (var child in transform.ChildrenSnapshot())
            {
                child.gameObject.RefreshActivation();
            }
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }

            DisableTree(this);
            DestroyTree(this);
            transform.DetachFromParent();
        }

        static void DisableTree(GameObject go)
        {
            foreach (var component in go.ComponentsSnapshot())
            {
                Lifecycle.Deactivate(component);
            }

            foreach (var child in go.transform.ChildrenSnapshot())
            {
                DisableTree(child.gameObject);
            }
        }

        static void DestroyTree(GameObject go)
        {
            go.m_ActiveInHierarchy = false;
            foreach (var component in go.ComponentsSnapshot())
            {
                Lifecycle.Destroyed(component);
                component.MarkDestroyed();
            }

            foreach (var child in go.transform.ChildrenSnapshot())
            {
                DestroyTree(child.gameObject);
            }

            go.MarkDestroyed();
            lock (s_All)
            {
                s_All.Remove(go);
            }
        }

        /// <summary>Copies this GameObject, its components and children; the copy's lifecycle runs as for a new object.</summary>
        internal GameObject CloneHierarchy()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(null, map);
            copy.name = name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Value is Component component)
                {
                    RemapReferences(component, map);
                }
            }

            copy.RefreshActivation();
            return copy;
        }

        GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copy.m_ActiveSelf = m_ActiveSelf;
            copy.m_ActiveInHierarchy = false;
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.CopyLocalFrom(transform);
            if (parent != null)
            {
                copy.transform.AttachTo(parent);
            }

            foreach (var component in m_Components)
            {
                if (component is Transform || component.IsDestroyed)
                {
                    continue;
                }

                var clone = (Component)component.CloneObject();
                clone.ResetLifecycle();
                copy.AttachComponent(clone);
                map[component] = clone;
            }

            foreach (var child in transform.ChildrenSnapshot())
            {
                child.gameObject.CloneTree(copy.transform, map);
            }

            return copy;
        }

        /// <summary>
        /// Only a field whose declared type is an Object is remapped into the copy, so references
        /// held in arrays or lists still point at the source hierarchy. Unity's Instantiate remaps
        /// such references inside serialized collections as well. Here a field counts whether or
        /// not Unity would serialize it, and readonly fields are left as cloned.
        /// </summary>
        static void RemapReferences(Component component, Dictionary<Object, Object> map)
        {
            for (var type = component.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && !field.IsInitOnly &&
                        field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                }
            }
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        static long s_LastSequence;

        GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null)
                {
                    m_GameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>Creation order, used to keep the player loop's calls stable within one execution order.</summary>
        internal long Sequence { get; private set; }
        internal bool Awoken { get; set; }
        internal bool EnableCalled { get; set; }
        internal bool Started { get; set; }

        internal void Attach(GameObject gameObject)
        {
            m_GameObject = gameObject;
            Sequence = System.Threading.Interlocked.Increment(ref s_LastSequence);
        }

        internal void ResetLifecycle()
        {
            Awoken = false;
            EnableCalled = false;
            Started = false;
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        /// <summary>Removes the component from its GameObject, with OnDisable and OnDestroy as due.</summary>
        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }

            if (this is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
                return;
            }

            Lifecycle.Deactivate(this);
            Lifecycle.Destroyed(this);
            m_GameObject?.DetachComponent(this);
            MarkDestroyed();
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }

                m_Enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && !IsDestroyed)
                {
                    if (value)
                    {
                        Lifecycle.Activate(this);
                    }
                    else
                    {
                        Lifecycle.Deactivate(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy && !IsDestroyed;
    }

    /// <summary>
    /// Base of scripts. PlayerLoop calls the script's own Awake, OnEnable, Start, Update, LateUpdate,
    /// OnDisable and OnDestroy methods (any access level, no parameters) by reflection.
    /// </summary>
    public partial class MonoBehaviour : Behaviour
    {
    }

    /// <summary>A data object that lives outside the scene; Awake and OnEnable run when it is created.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Invoke(instance, LifecycleEvent.Awake);
            Lifecycle.Invoke(instance, LifecycleEvent.OnEnable);
            return instance;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }

            Lifecycle.Invoke(this, LifecycleEvent.OnDisable);
            Lifecycle.Invoke(this, LifecycleEvent.OnDestroy);
            base.DestroyNow();
        }
    }
}
