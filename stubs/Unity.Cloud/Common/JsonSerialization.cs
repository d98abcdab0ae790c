// Stand-in for the Cloud SDK's Common library: the JSON settings the services use (camelCase, nulls left out).
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Unity.Cloud.Common
{
    public static class JsonSerialization
    {
        static readonly JsonSerializerSettings k_Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, k_Settings);

        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, k_Settings);
    }
}
