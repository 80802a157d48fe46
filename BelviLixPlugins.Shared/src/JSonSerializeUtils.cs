using Newtonsoft.Json;

namespace BelviLix.Plugins
{
    /// <summary>
    /// The JSON kept with a unit in the drawing. Json.NET honours the [DataContract] and
    /// [DataMember] attributes of the models and their serialization callbacks. The root is
    /// written without a type name, so it reads back as whatever type the caller asks for; list
    /// items of a derived type carry theirs.
    /// </summary>
    public static class JSonSerializeUtils
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto
        };

        public static string SerializeObject<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj, typeof(T), settings);
        }

        /// <summary>
        /// Throws on text that is not such JSON.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
