// Stand-in for part of the Unity engine: the engine's field serialization rules, used to fill objects from JSON data files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using UnityEngine.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Fills objects the way the engine deserializes them: public instance fields and those marked
    /// [SerializeField] (not [NonSerialized], readonly or const); values may be numbers, strings,
    /// booleans, enums (number or name), vectors, quaternions and colours (objects with x/y/z/w or
    /// r/g/b/a), lists and arrays, nested [Serializable] classes and structs, and engine objects
    /// given as resource paths. Members missing from the JSON keep their values.
    /// </summary>
    static partial class SerializedFields
    {
        public static object CreateUninitialized(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is ConstructorInfo ctor
                ? ctor.Invoke(null)
                : FormatterServices.GetUninitializedObject(type);

        public static Type FindType(string name, Type baseType)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types)
                {
                    if ((type.FullName == name || type.Name == name) && baseType.IsAssignableFrom(type))
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        public static void Populate(object target, JObject json)
        {
            for (var type = target.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field))
                    {
                        continue;
                    }

                    var token = json[field.Name];
                    if (token == null)
                    {
                        foreach (var former in field.GetCustomAttributes<FormerlySerializedAsAttribute>())
                        {
                            token = token ?? json[former.oldName];
                        }
                    }

                    if (token != null)
                    {
                        field.SetValue(target, Convert(token, field.FieldType, field.GetValue(target)));
                    }
                }
            }
        }

        static bool IsSerialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField), true));

        static object Convert(JToken token, Type type, object existing)
        {
            if (token.Type == JTokenType.Null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            // This stub reads an engine-object field as a resource-path string and loads it
            // through Resources.Load, while Unity's asset files store such references as file and
            // GUID ids.
            if (typeof(Object).IsAssignableFrom(type))
            {
                return Resources.Load((string)token, type);
            }

            if (type.IsEnum)
            {
                return token.Type == JTokenType.String ? Enum.Parse(type, (string)token) : Enum.ToObject(type, (long)token);
            }

            if (type == typeof(string) || type.IsPrimitive || type == typeof(decimal))
            {
                return token.ToObject(type);
            }

            if (type == typeof(Vector2))
            {
                return new Vector2(F(token, "x"), F(token, "y"));
            }

            if (type == typeof(Vector3))
            {
                return new Vector3(F(token, "x"), F(token, "y"), F(token, "z"));
            }

            if (type == typeof(Vector4))
            {
                return new Vector4(F(token, "x"), F(token, "y"), F(token, "z"), F(token, "w"));
            }

            if (type == typeof(Quaternion))
            {
                return new Quaternion(F(token, "x"), F(token, "y"), F(token, "z"), F(token, "w"));
            }

            if (type == typeof(Color))
            {
                return new Color(F(token, "r"), F(token, "g"), F(token, "b"), F(token, "a"));
            }

            if (type == typeof(Color32))
            {
                return new Color32((byte)F(token, "r"), (byte)F(token, "g"), (byte)F(token, "b"), (byte)F(token, "a"));
            }

            if (type.IsArray && token is JArray array)
            {
                var element = type.GetElementType();
                var result = Array.CreateInstance(element, array.Count);
                for (var i = 0; i < array.Count; i++)
                {
                    result.SetValue(Convert(array[i], element, null), i);
                }

                return result;
            }

            // This stub fills lists of lists and arrays of arrays too, while Unity's serializer
            // leaves fields of those types out.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && token is JArray items)
            {
                var element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items)
                {
                    list.Add(Convert(item, element, null));
                }

                return list;
            }

            // This stub fills any JSON object into the field's type, including types without
            // [Serializable], while Unity serializes only [Serializable] classes and structs.
            if (token is JObject obj)
            {
                var value = existing ?? CreateUninitialized(type);
                Populate(value, obj);
                return value;
            }

            return token.ToObject(type);
        }

        static float F(JToken token, string name) => token[name] is JToken value ? (float)value : 0f;
    }
}
