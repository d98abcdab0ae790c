// Stand-in for part of the Unity engine: JsonUtility (ToJson, FromJson, FromJsonOverwrite) with the engine's field serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Converts objects to and from JSON as the engine does: the serialized fields only (public
    /// ones and [SerializeField] ones; not static, const, readonly or [NonSerialized]), never
    /// properties. Field values may be numbers, booleans, strings (null is written as ""), enums
    /// (written as numbers), Vector2/3/4 and Quaternion ({"x":…}), Color ({"r":…}), arrays and
    /// List&lt;T&gt; of these (null is written as []), nested [Serializable] classes and structs
    /// of the program's own (null is written as a default instance; at most 10 levels; not .NET's
    /// own classes such as Dictionary) and engine objects (written as
    /// {"instanceID": n}); fields of other types are left out. Reading fills the fields found in
    /// the JSON and leaves the others as they are.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            var type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || obj is IList)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }

            return SerializedFields.Write(obj, 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            }

            var instance = SerializedFields.CreateUninitialized(type);
            SerializedFields.Populate(instance, Parse(json));
            return instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }

            if (!string.IsNullOrEmpty(json))
            {
                SerializedFields.Populate(objectToOverwrite, Parse(json));
            }
        }

        static JObject Parse(string json)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (JsonReaderException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    static partial class SerializedFields
    {
        const int k_MaxDepth = 10;

        /// <summary>The object's serialized fields as JSON (see JsonUtility).</summary>
        internal static JObject Write(object target, int depth)
        {
            var json = new JObject();
            var types = new List<Type>();
            for (var type = target.GetType(); type != null && type != typeof(object) && type != typeof(Object) && type != typeof(ValueType); type = type.BaseType)
            {
                types.Insert(0, type);
            }

            foreach (var type in types)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(field) && IsSerializableType(field.FieldType, depth))
                    {
                        json[field.Name] = WriteValue(field.GetValue(target), field.FieldType, depth);
                    }
                }
            }

            return json;
        }

        static bool IsSerializableType(Type type, int depth)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || IsEngineStruct(type) || typeof(Object).IsAssignableFrom(type))
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }

            var element = ElementType(type);
            if (element != null)
            {
                return ElementType(element) == null && IsSerializableType(element, depth);
            }

            return depth < k_MaxDepth && IsSerializableClass(type);
        }

        static bool IsSerializableClass(Type type) =>
            type.Assembly != typeof(object).Assembly && !type.IsAbstract && !type.IsInterface && !type.IsGenericTypeDefinition &&
            type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);

        static bool IsEngineStruct(Type type) =>
            type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) ||
            type == typeof(Quaternion) || type == typeof(Color) || type == typeof(Color32);

        static Type ElementType(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                return type.GetElementType();
            }

            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        static JToken WriteValue(object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                return new JValue((string)value ?? string.Empty);
            }

            if (type.IsEnum)
            {
                return new JValue(System.Convert.ToInt64(value));
            }

            if (type.IsPrimitive)
            {
                return new JValue(value);
            }

            switch (value)
            {
                case Vector2 v2:
                    return new JObject { ["x"] = v2.x, ["y"] = v2.y };
                case Vector3 v3:
                    return new JObject { ["x"] = v3.x, ["y"] = v3.y, ["z"] = v3.z };
                case Vector4 v4:
                    return new JObject { ["x"] = v4.x, ["y"] = v4.y, ["z"] = v4.z, ["w"] = v4.w };
                case Quaternion q:
                    return new JObject { ["x"] = q.x, ["y"] = q.y, ["z"] = q.z, ["w"] = q.w };
                case Color c:
                    return new JObject { ["r"] = c.r, ["g"] = c.g, ["b"] = c.b, ["a"] = c.a };
                case Color32 c32:
                    return new JObject { ["r"] = c32.r, ["g"] = c32.g, ["b"] = c32.b, ["a"] = c32.a };
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                var obj = value as Object;
                return new JObject { ["instanceID"] = obj != null ? obj.GetInstanceID() : 0 };
            }

            var element = ElementType(type);
            if (element != null)
            {
                var array = new JArray();
                foreach (var item in (IEnumerable)value ?? Array.Empty<object>())
                {
                    array.Add(WriteValue(item, element, depth + 1));
                }

                return array;
            }

            return Write(value ?? CreateUninitialized(type), depth + 1);
        }
    }
}
