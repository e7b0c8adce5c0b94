using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.ZalnoVel.Common.Util
{
    public static class JsonUtils
    {
        private static readonly JsonSerializer _Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            // A null or an unusable value leaves the property as it is instead of failing the list.
            NullValueHandling = NullValueHandling.Ignore,
            Error = (sender, e) => e.ErrorContext.Handled = true
        });

        /// <summary>
        /// The array under a top-level key of a JSON object as a List; property names match
        /// case-insensitively, a bool takes true/false or 1/0. Empty when the text is empty or
        /// the key is missing.
        /// </summary>
        public static ICollection<T> ToArray<T>(string json, string key)
        {
            var list = new List<T>();
            if (string.IsNullOrEmpty(json))
                return list;
            JObject root = JObject.Parse(json);
            JToken items;
            if (root.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out items) && items is JArray)
            {
                foreach (JToken item in items)
                    list.Add(item.ToObject<T>(_Serializer));
            }
            return list;
        }
    }
}
