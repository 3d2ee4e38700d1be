using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// JSON text to and from objects with Newtonsoft.Json.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Loops are left out and a member that fails to serialize (as some Exception members do)
        /// is skipped, so any object gives text.
        /// </summary>
        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (sender, args) => args.ErrorContext.Handled = true
        };

        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value, WriteSettings);
        }

        /// <summary>
        /// Null for empty or invalid text.
        /// </summary>
        public static List<T> ToList<T>(string json)
        {
            return ToObject<List<T>>(json);
        }

        /// <summary>
        /// Default (null) for empty or invalid text.
        /// </summary>
        public static T ToObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }
}
