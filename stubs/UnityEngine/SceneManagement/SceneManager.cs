// Stand-in for part of the Unity engine: UnityEngine.SceneManagement (scenes registered by name with a builder, single and additive loads and unloads with their events) and UnityAction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    /// <summary>A handle on a scene; a default Scene is not valid.</summary>
    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int handle { get; }

        public string name => SceneManager.Record(handle)?.Name;

        public bool isLoaded => SceneManager.Record(handle)?.IsLoaded ?? false;

        public int buildIndex => SceneManager.Record(handle)?.BuildIndex ?? -1;

        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => SceneManager.Record(handle) != null;

        /// <summary>The scene's root GameObjects still alive (those made by its builder, and for the active scene every other root not kept by DontDestroyOnLoad).</summary>
        public GameObject[] GetRootGameObjects() => SceneManager.RootsOf(handle);

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    /// <summary>
    /// Scenes by name. A host registers each scene with <see cref="RegisterScene"/>: a builder that
    /// creates the scene's GameObjects and components (what the engine reads from a scene file).
    /// <para>
    /// LoadScene runs the builder at once; LoadSceneAsync at the start of the next frame. As when a scene
    /// file loads, the components it adds get Awake and OnEnable only after the builder (so it can set
    /// their fields first), all in [DefaultExecutionOrder] order. The root
    /// GameObjects the builder creates belong to that scene; any other root belongs to the active
    /// scene (the last scene loaded in Single mode; before that, an unnamed scene that is always
    /// loaded). After the builder, <see cref="sceneLoaded"/> is raised. A Single load first unloads
    /// every loaded scene (destroying its roots, except those passed to DontDestroyOnLoad) and
    /// makes the new scene the active one; an Additive load leaves the active scene. UnloadSceneAsync
    /// destroys the scene's roots at the start of the next frame and raises
    /// <see cref="sceneUnloaded"/>; the returned AsyncOperation completes after the event.
    /// </para>
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneRecord
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool IsLoaded;
            public readonly List<GameObject> Roots = new List<GameObject>();
        }

        static readonly Dictionary<string, (Action builder, int buildIndex)> k_Registered = new Dictionary<string, (Action, int)>(StringComparer.Ordinal);
        static readonly Dictionary<int, SceneRecord> k_Scenes = new Dictionary<int, SceneRecord>();
        static readonly SceneRecord k_Untitled = new SceneRecord { Handle = 1, Name = string.Empty, BuildIndex = -1, IsLoaded = true };
        static int s_LastHandle = 1;
        static SceneRecord s_Active;

        static SceneManager()
        {
            k_Scenes[k_Untitled.Handle] = k_Untitled;
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Math.Max(1, k_Scenes.Values.Count(s => s.IsLoaded && s != k_Untitled));

        /// <summary>Host: makes <paramref name="sceneName"/> loadable; <paramref name="builder"/> creates its GameObjects.</summary>
        public static void RegisterScene(string sceneName, Action builder)
        {
            k_Registered[sceneName] = (builder, k_Registered.TryGetValue(sceneName, out var existing) ? existing.buildIndex : k_Registered.Count);
        }

        public static Scene GetActiveScene() => new Scene((s_Active ?? k_Untitled).Handle);

        public static bool SetActiveScene(Scene scene)
        {
            var record = Record(scene.handle);
            if (record == null || !record.IsLoaded)
            {
                return false;
            }

            var previous = GetActiveScene();
            s_Active = record;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        /// <summary>The loaded scene of that name, or an invalid Scene.</summary>
        public static Scene GetSceneByName(string name)
        {
            var record = k_Scenes.Values.FirstOrDefault(s => s.IsLoaded && s.Name == name);
            return record != null ? new Scene(record.Handle) : default;
        }

        public static Scene GetSceneAt(int index) => new Scene(k_Scenes.Values.Where(s => s.IsLoaded && (s != k_Untitled || s_Active == null)).OrderBy(s => s.Handle).ElementAt(index).Handle);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!k_Registered.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }

            var operation = new AsyncOperation();
            PlayerLoop.SynchronizationContext.Post(_ =>
            {
                Load(sceneName, mode);
                operation.Complete();
            }, null);
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var scene = GetSceneByName(sceneName);
            return scene.IsValid() ? UnloadSceneAsync(scene) : null;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var record = Record(scene.handle);
            if (record == null || !record.IsLoaded || record == k_Untitled)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }

            var operation = new AsyncOperation();
            PlayerLoop.SynchronizationContext.Post(_ =>
            {
                Unload(record);
                operation.Complete();
            }, null);
            return operation;
        }

        internal static SceneRecord Record(int handle) => k_Scenes.TryGetValue(handle, out var record) ? record : null;

        internal static GameObject[] RootsOf(int handle)
        {
            var record = Record(handle);
            if (record == null || !record.IsLoaded)
            {
                return Array.Empty<GameObject>();
            }

            var roots = PlayerLoop.GetRootGameObjects();
            var owned = new HashSet<GameObject>(k_Scenes.Values.Where(s => s.IsLoaded).SelectMany(s => s.Roots));
            return roots.Where(go => record.Roots.Contains(go) ||
                (record == (s_Active ?? k_Untitled) && !owned.Contains(go) && !go.DontDestroyOnLoadFlag)).ToArray();
        }

        /// <summary>Unloads every scene and forgets registrations (for tests; GameObjects are left to PlayerLoop.Reset).</summary>
        public static void Reset()
        {
            k_Registered.Clear();
            k_Scenes.Clear();
            k_Scenes[k_Untitled.Handle] = k_Untitled;
            s_Active = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (!k_Registered.TryGetValue(sceneName, out var registration))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }

            if (mode == LoadSceneMode.Single)
            {
                foreach (var loaded in k_Scenes.Values.Where(s => s.IsLoaded).ToList())
                {
                    Unload(loaded);
                }
            }

            var record = new SceneRecord { Handle = ++s_LastHandle, Name = sceneName, BuildIndex = registration.buildIndex, IsLoaded = true };
            k_Scenes[record.Handle] = record;
            if (mode == LoadSceneMode.Single)
            {
                s_Active = record;
            }

            var before = new HashSet<GameObject>(PlayerLoop.GetRootGameObjects());
            Lifecycle.Load(registration.builder);
            record.Roots.AddRange(PlayerLoop.GetRootGameObjects().Where(go => !before.Contains(go)));
            sceneLoaded?.Invoke(new Scene(record.Handle), mode);
        }

        static void Unload(SceneRecord record)
        {
            foreach (var go in RootsOf(record.Handle))
            {
                if (!go.DontDestroyOnLoadFlag)
                {
                    Object.DestroyImmediate(go);
                }
            }

            record.Roots.Clear();
            if (record == k_Untitled)
            {
                return;
            }

            record.IsLoaded = false;
            if (s_Active == record)
            {
                s_Active = k_Scenes.Values.FirstOrDefault(s => s.IsLoaded && s != k_Untitled);
            }

            sceneUnloaded?.Invoke(new Scene(record.Handle));
        }
    }
}
