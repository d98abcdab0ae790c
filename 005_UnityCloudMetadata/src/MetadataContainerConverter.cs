/*
 * Builds metadata instances from values that may arrive either already typed or as Json.NET
 * tokens. ToMetadataInstance sends each argument to a converter, and each converter passes typed
 * input straight through. Anything that is not the expected token kind becomes an empty or "none"
 * value instead of an error. Object and array tokens recurse through ToMetadataToken, which
 * handles nested JSON.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.Metadata;
using Newtonsoft.Json.Linq;

namespace Unity.Cloud.Metadata
{
    internal static class MetadataContainerConverter
    {
        public static MetadataInstance ToMetadataInstance(string id, string name, object ancestorIds, bool hasChildren, object jsonObject, object geometryJsonObject)
        {
            return new MetadataInstance(ToInstanceId(id), name, ToInstanceIds(ancestorIds), hasChildren, ToMetadataObject(jsonObject), ToMetadataObject(geometryJsonObject));
        }

        /// <summary>
        /// Null and non-object inputs give an empty object rather than null, so callers always
        /// receive a MetadataObject.
        /// </summary>
        static MetadataObject ToMetadataObject(object jsonObject)
        {
            if (jsonObject is MetadataObject metadataObject)
                return metadataObject;

            if (jsonObject is not JObject jObject)
                return new MetadataObject(new Dictionary<string, MetadataContainer>());

            var childTokens = new Dictionary<string, MetadataContainer>();
            foreach (var childProperty in jObject.Properties())
            {
                childTokens[childProperty.Name] = ToMetadataToken(childProperty.Value);
            }

            return new MetadataObject(childTokens);
        }

        static IReadOnlyList<InstanceId> ToInstanceIds(object ids)
        {
            if (ids is IReadOnlyList<InstanceId> instanceIds)
                return instanceIds;

            if (ids is not JArray jsonArray)
                return Array.Empty<InstanceId>();

            // The result always has the JSON array's length. For ["a", null, "b"], the middle
            // element converts to None and is skipped, so slot 1 keeps default(InstanceId).
            var instanceIdResults = new InstanceId[jsonArray.Count];
            for (var i = 0; i < jsonArray.Count; i++)
            {
                var id = ToInstanceId(jsonArray[i]);
                if (id != InstanceId.None)
                {
                    instanceIdResults[i] = id;
                }
            }

            return instanceIdResults;
        }

        static InstanceId ToInstanceId(object jToken)
        {
            return jToken switch
            {
                string str => ToInstanceId(str),
                JValue jValue => ToInstanceId(jValue.Value as string),
                _ => InstanceId.None,
            };
        }

        static InstanceId ToInstanceId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return InstanceId.None;

            // The literal text "null" is treated the same as a missing id.
            if (id == "null")
                return InstanceId.None;

            return new InstanceId(id);
        }

        static MetadataContainer ToMetadataToken(object jToken)
        {
            // Order matters here. Non-token input, including null, maps to a null container.
            // Objects and arrays recurse, and a JValue wraps its raw value. Any other JToken kind,
            // such as a JProperty, throws.
            return jToken switch
            {
                not JToken => null,
                JObject _ => ToMetadataObject(jToken),
                JValue jValue => new MetadataValue(jValue.Value),
                JArray _ => ToMetadataArray(jToken),
                _ => throw new InvalidOperationException($"Cannot convert value for {jToken.GetType()}"),
            };
        }

        static MetadataArray ToMetadataArray(object jToken)
        {
            if (jToken is not JArray jsonArray)
                return new MetadataArray(Array.Empty<MetadataContainer>());

            var array = new MetadataContainer[jsonArray.Count];
            for (var i = 0; i < jsonArray.Count; i++)
            {
                array[i] = ToMetadataToken(jsonArray[i]);
            }

            return new MetadataArray(array);
        }
    }
}
