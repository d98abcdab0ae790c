// Stand-in for part of the Unity engine: Resources.Load of data files from "Resources" folders, and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>The contents of a text or binary file.</summary>
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public string text => Encoding.UTF8.GetString(m_Bytes);

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public override string ToString() => text;
    }

    /// <summary>
    /// Loads assets by path from "Resources" folders, as the engine does from a project's Assets.
    /// <para>
    /// <see cref="Roots"/> lists the folders searched (default: the program's folder); every folder
    /// named "Resources" at or below a root is a resources folder, searched in root order, then in
    /// path order. Load("a/b") finds the file "a/b.*" in the first resources folder that has one:
    /// </para>
    /// <list type="bullet">
    /// <item>TextAsset (or Object): the file's bytes; any extension, ".txt" and ".json" first. An
    /// untyped load of a ".json" object with a "$type" member gives the ScriptableObject it describes.</item>
    /// <item>ScriptableObject types: a ".json" object whose fields fill the object's serialized
    /// fields (public ones and those marked [SerializeField], also under [FormerlySerializedAs]
    /// names). A "$type" member names the concrete class (full or simple name), required when the
    /// requested type is abstract. A field holding an engine object (Material, ScriptableObject, …)
    /// is written as the resource path of that object. Awake and OnEnable run after the fields are set.</item>
    /// <item>Material: a ".json" object with "shader" (a shader name), and optionally "floats"
    /// (name → number), "colors" and "vectors" (name → [x, y, z, w]), "keywords" (names) and
    /// "tags" (name → value).</item>
    /// <item>VisualTreeAsset, StyleSheet, InputActionAsset and Texture2D: a ".uxml", ".uss",
    /// ".inputactions" (or ".json") or ".png" file in its own format (ResourceFileTypes.cs).</item>
    /// </list>
    /// <para>
    /// The same path and type give the same object until it is destroyed. <see cref="Register"/>
    /// puts an object the host made under a path, ahead of the files.
    /// </para>
    /// </summary>
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> k_Registered = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly Dictionary<(string file, Type type), Object> k_Loaded = new Dictionary<(string, Type), Object>();
        static string s_ScannedRoots;
        static List<string> s_Folders = new List<string>();

        /// <summary>Folders searched for "Resources" folders (at any depth).</summary>
        public static List<string> Roots { get; } = new List<string> { AppContext.BaseDirectory };

        /// <summary>Makes Load(<paramref name="path"/>) return <paramref name="asset"/> (when the requested type fits).</summary>
        public static void Register(string path, Object asset)
        {
            lock (k_Registered)
            {
                k_Registered[path] = asset;
            }
        }

        /// <summary>Forgets every loaded and registered object, so the next start loads its data afresh (PlayerLoop.Reset).</summary>
        internal static void Reset()
        {
            lock (k_Registered)
            {
                k_Registered.Clear();
                k_Loaded.Clear();
            }
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        /// <summary>The asset at <paramref name="path"/> of the given type, or null when there is none.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            lock (k_Registered)
            {
                if (k_Registered.TryGetValue(path, out var registered) && registered != null && systemTypeInstance.IsInstanceOfType(registered))
                {
                    return registered;
                }

                var file = FindFile(path, systemTypeInstance);
                if (file == null)
                {
                    return null;
                }

                if (k_Loaded.TryGetValue((file, systemTypeInstance), out var cached) && cached != null)
                {
                    return cached;
                }

                var asset = LoadFile(file, systemTypeInstance);
                if (asset != null)
                {
                    asset.name = Path.GetFileName(path);
                    k_Loaded[(file, systemTypeInstance)] = asset;
                }

                return asset;
            }
        }

        static bool WantsJson(Type type) => typeof(ScriptableObject).IsAssignableFrom(type) || typeof(Material).IsAssignableFrom(type);

        static string FindFile(string path, Type type)
        {
            foreach (var folder in Folders())
            {
                var full = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
                var directory = Path.GetDirectoryName(full);
                if (directory == null || !Directory.Exists(directory))
                {
                    continue;
                }

                var stem = Path.GetFileName(full);
                var candidates = Directory.GetFiles(directory)
                    .Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta", StringComparison.Ordinal))
                    .OrderBy(f => Path.GetExtension(f) == ".json" ? 0 : Path.GetExtension(f) == ".txt" ? 1 : 2)
                    .ThenBy(f => f, StringComparer.Ordinal)
                    .ToList();
                var preferred = PreferredExtensions(type);
                var match = preferred != null ? candidates.FirstOrDefault(f => preferred.Contains(Path.GetExtension(f)))
                    : WantsJson(type) ? candidates.FirstOrDefault(f => Path.GetExtension(f) == ".json") : candidates.FirstOrDefault();
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        static List<string> Folders()
        {
            var key = string.Join("\n", Roots);
            if (key != s_ScannedRoots)
            {
                s_Folders = new List<string>();
                foreach (var root in Roots.Where(Directory.Exists))
                {
                    if (Path.GetFileName(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)) == "Resources")
                    {
                        s_Folders.Add(root);
                    }

                    s_Folders.AddRange(Directory.GetDirectories(root, "Resources", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal));
                }

                s_ScannedRoots = key;
            }

            return s_Folders;
        }

        static Object LoadFile(string file, Type type)
        {
            // An untyped load gives the object a data file describes when it names its class, as the engine gives an asset's own type.
            if (type == typeof(Object) && Path.GetExtension(file) == ".json" && JToken.Parse(File.ReadAllText(file)) is JObject described && described.ContainsKey("$type"))
            {
                type = typeof(ScriptableObject);
            }

            if (type == typeof(Object) || typeof(TextAsset).IsAssignableFrom(type))
            {
                return new TextAsset(File.ReadAllBytes(file));
            }

            if (PreferredExtensions(type) != null)
            {
                return LoadByExtension(file, type);
            }

            var json = JObject.Parse(File.ReadAllText(file));
            if (typeof(Material).IsAssignableFrom(type))
            {
                return LoadMaterial(json);
            }

            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var concrete = type;
                if (json.TryGetValue("$type", out var typeName))
                {
                    concrete = SerializedFields.FindType((string)typeName, type) ??
                        throw new InvalidOperationException($"Resources: type '{typeName}' in {file} is not a {type.Name}.");
                }

                if (concrete.IsAbstract)
                {
                    throw new InvalidOperationException($"Resources: {file} needs a \"$type\" naming a concrete {type.Name}.");
                }

                var instance = (ScriptableObject)SerializedFields.CreateUninitialized(concrete);
                SerializedFields.Populate(instance, json);
                Lifecycle.Invoke(instance, LifecycleEvent.Awake);
                Lifecycle.Invoke(instance, LifecycleEvent.OnEnable);
                return instance;
            }

            return null;
        }

        static Material LoadMaterial(JObject json)
        {
            var material = new Material(Shader.Find((string)json["shader"]));
            if (json["floats"] is JObject floats)
            {
                foreach (var p in floats.Properties())
                {
                    material.SetFloat(p.Name, (float)p.Value);
                }
            }

            foreach (var section in new[] { "colors", "vectors" })
            {
                if (json[section] is JObject vectors)
                {
                    foreach (var p in vectors.Properties())
                    {
                        var v = p.Value.Select(x => (float)x).ToArray();
                        material.SetVector(p.Name, new Vector4(v.ElementAtOrDefault(0), v.ElementAtOrDefault(1), v.ElementAtOrDefault(2), v.Length > 3 ? v[3] : 1f));
                    }
                }
            }

            if (json["keywords"] is JArray keywords)
            {
                foreach (var k in keywords)
                {
                    material.EnableKeyword((string)k);
                }
            }

            if (json["tags"] is JObject tags)
            {
                foreach (var p in tags.Properties())
                {
                    material.SetOverrideTag(p.Name, (string)p.Value);
                }
            }

            return material;
        }
    }
}
