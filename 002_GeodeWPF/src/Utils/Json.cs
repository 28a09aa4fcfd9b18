using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// A JSON value, read and written with Newtonsoft.Json. Strings are kept as they are: dates
    /// are not parsed.
    /// </summary>
    public class Json
    {
        private readonly JToken token;

        private Json(JToken token)
        {
            this.token = token;
        }

        /// <summary>The JSON null; indexing it gives null.</summary>
        public static Json Null { get; } = new Json(JValue.CreateNull());

        public static Json Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return new Json(JToken.ReadFrom(reader));
            }
        }

        public static Json Create(string value)
        {
            return new Json(new JValue(value));
        }

        public static Json Create(int value)
        {
            return new Json(new JValue(value));
        }

        public static Json Create(Dictionary<string, Json> members)
        {
            return new Json(new JObject(members.Select(m => new JProperty(m.Key, m.Value.token))));
        }

        public static Json Create(IEnumerable<Json> items)
        {
            return new Json(new JArray(items.Select(i => i.token)));
        }

        /// <summary>The member of an object; null when there is none or this is no object.</summary>
        public Json this[string key]
        {
            get { return token is JObject o && o.TryGetValue(key, out JToken value) ? new Json(value) : null; }
        }

        public bool IsArray => token is JArray;

        /// <summary>A string, or a number or boolean as text; null for the JSON null.</summary>
        public string AsString()
        {
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            return token is JValue value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : ToCompactJsonString();
        }

        public int AsInt()
        {
            return token.Value<int>();
        }

        public double AsDouble()
        {
            return token.Value<double>();
        }

        public IEnumerable<Json> AsArray()
        {
            return ((JArray)token).Select(t => new Json(t));
        }

        public string ToCompactJsonString()
        {
            return token.ToString(Formatting.None);
        }
    }
}
