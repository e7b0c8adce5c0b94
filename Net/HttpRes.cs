/*
 * Parses one store reply body into a JObject and derives ReturnCode and IsOk from it together with
 * the HTTP status. Parse failures are swallowed, so a bad body simply gives ReturnCode -1 and a
 * null root. Callers then read through three routes: the indexer returns values as invariant text,
 * ToArray returns lists using the shared Serializer with its BoolConverter, and CopyTo fills plain
 * objects. CopyTo maps JSON values onto settable properties by name through TryConvert and
 * TryBool. Every lookup goes through Select, which turns a null root or an empty or malformed path
 * into null. The readers therefore return null or empty, or leave the target unchanged, instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.ZalnoVel.Net
{
    /// <summary>
    /// A store reply: {"returncode": 0, "message": "...", "data": ...}.
    /// </summary>
    public class HttpRes
    {
        /// <summary>
        /// Used only by ToArray. Dates stay as strings, and bool fields accept 0/1 and text through
        /// BoolConverter. The Error handler marks every conversion error as handled, so a bad field
        /// is skipped instead of failing its item.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Converters = { new BoolConverter() },
            Error = (s, e) => e.ErrorContext.Handled = true
        });

        /// <summary>
        /// Null when the body was missing or not a JSON object, and then every reader yields
        /// nothing.
        /// </summary>
        private readonly JObject _root;

        /// <summary>
        /// HTTP success and returncode 0.
        /// </summary>
        public bool IsOk { get; private set; }

        /// <summary>
        /// The reply's returncode; -1 when the transport failed or the reply is not readable.
        /// </summary>
        public int ReturnCode { get; private set; }

        /// <summary>
        /// Reads a reply body; httpOk is the HTTP status check, body null when nothing came.
        /// </summary>
        public HttpRes(bool httpOk, string body)
        {
            // Stays -1 unless a returncode below reads as an integer.
            ReturnCode = -1;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
                {
                    // A null body makes StringReader throw, and broken JSON or a top-level array
                    // makes Load throw. Both go to the catch.
                    _root = JObject.Load(reader);
                }
                int code;
                // Str renders numbers and strings alike, so 0 and "0" both give 0. A missing
                // field, 1.5 or "abc" fails the parse and keeps -1.
                if (int.TryParse(Str(_root["returncode"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                {
                    ReturnCode = code;
                }
            }
            catch (Exception)
            {
                _root = null;
            }
            // An HTTP error whose body claims returncode 0 must not look like success. A non-zero
            // code in an error body is kept, so the caller can look up its text.
            if (!httpOk && ReturnCode == 0)
            {
                ReturnCode = -1;
            }
            IsOk = httpOk && ReturnCode == 0;
        }

        /// <summary>
        /// The value at a dotted path such as "data.entry[0].lists" as invariant text; null when missing.
        /// </summary>
        public string this[string path]
        {
            get
            {
                JToken t = Select(path);
                // For {"data":{"n":1.5,"b":true}}: "data.n" gives "1.5", "data.b" gives "true",
                // and "data" gives the compact text {"n":1.5,"b":true}.
                return t is JContainer ? t.ToString(Formatting.None) : Str(t);
            }
        }

        /// <summary>
        /// The array at path as a List of T; empty when the path is missing or the reply failed.
        /// </summary>
        public ICollection<T> ToArray<T>(string path)
        {
            var list = new List<T>();
            // Unlike the indexer, a failed reply always yields an empty list, and so does a value
            // at path that is not an array.
            JArray arr = IsOk ? Select(path) as JArray : null;
            if (arr != null)
            {
                foreach (JToken item in arr)
                {
                    try
                    {
                        // Each item converts on its own, so one item that throws is skipped
                        // without losing the rest.
                        T value = item.ToObject<T>(Serializer);
                        if (value != null)
                        {
                            list.Add(value);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Copies the root object's fields into the target's properties (case-insensitive names).
        /// </summary>
        public void CopyTo(object target)
        {
            // Reads root fields only; fields under "data" need the overload with the path "data".
            Copy(_root, target);
        }

        /// <summary>
        /// Copies the fields of the object at path into the target's properties.
        /// </summary>
        public void CopyTo(string path, object target)
        {
            Copy(Select(path) as JObject, target);
        }

        private JToken Select(string path)
        {
            try
            {
                // An empty path gives null, not the root. SelectToken throws on a malformed path
                // such as "data[", and that is caught below.
                return _root == null || string.IsNullOrEmpty(path) ? null : _root.SelectToken(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Str(JToken t)
        {
            JValue v = t as JValue;
            // A JSON null reads the same as a missing field.
            return v == null ? null : Text(v.Value);
        }

        private static string Text(object v)
        {
            if (v == null)
            {
                return null;
            }
            if (v is bool)
            {
                // Lowercase, to match the JSON spelling instead of .NET's "True".
                return (bool)v ? "true" : "false";
            }
            // Invariant culture makes 1.5 read "1.5" under any user culture.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static void Copy(JObject node, object target)
        {
            if (node == null || target == null)
            {
                return;
            }
            foreach (PropertyInfo p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetSetMethod() == null || p.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                // Only scalar values are copied. A nested object or array, a JSON null, a missing
                // field or a failed conversion leaves the property as it was.
                JValue v = node.GetValue(p.Name, StringComparison.OrdinalIgnoreCase) as JValue;
                object value;
                if (v != null && v.Value != null && TryConvert(v.Value, p.PropertyType, out value))
                {
                    p.SetValue(target, value);
                }
            }
        }

        private static bool TryConvert(object v, Type type, out object result)
        {
            result = null;
            // int? is handled as int, so a nullable property receives the plain value.
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (t == typeof(string))
                {
                    result = Text(v);
                }
                else if (t == typeof(bool))
                {
                    bool b;
                    if (!TryBool(v, out b))
                    {
                        return false;
                    }
                    result = b;
                }
                else if (t == typeof(DateTime))
                {
                    DateTime d;
                    // Dates arrive only as strings because of DateParseHandling.None.
                    // RoundtripKind keeps a Z or offset as the DateTime's kind.
                    if (!(v is string) || !DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                    {
                        return false;
                    }
                    result = d;
                }
                else if (t.IsPrimitive || t == typeof(decimal))
                {
                    // "12" to int gives 12, and 1.5 or 2.5 to int round to the nearest even value,
                    // 2. 3000000000 to int overflows, is caught and gives false.
                    result = Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Enums and other non-primitive types are never set.
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// true/false, numbers and numeric text (non-zero is true).
        /// </summary>
        private static bool TryBool(object v, out bool result)
        {
            double d;
            string s = v as string;
            result = false;
            if (v is bool)
            {
                result = (bool)v;
                return true;
            }
            if (s != null)
            {
                // Accepts "True" and " false " in any case.
                if (bool.TryParse(s.Trim(), out result))
                {
                    return true;
                }
                // "0" and "0.0" give false, "2" and "0.5" give true, and "yes" fails.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return false;
                }
            }
            else if (v is long || v is double)
            {
                // JValue holds integers as long and fractions as double. Other number types such
                // as BigInteger end in the else branch and fail.
                d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            else
            {
                return false;
            }
            result = d != 0;
            return true;
        }

        /// <summary>
        /// Reads bool fields from true/false, 0/1 and numeric text.
        /// </summary>
        private class BoolConverter : JsonConverter
        {
            /// <summary>
            /// With CanWrite false the serializer writes bools itself, so WriteJson is not reached
            /// through it.
            /// </summary>
            public override bool CanWrite
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(bool) || objectType == typeof(bool?);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                bool b;
                if (reader.Value != null && TryBool(reader.Value, out b))
                {
                    return b;
                }
                // A null token gives null only for bool?. For plain bool the throw below is
                // absorbed by the Serializer's Error handler, and the field keeps its default.
                if (reader.TokenType == JsonToken.Null && objectType == typeof(bool?))
                {
                    return null;
                }
                throw new JsonSerializationException("Not a bool");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
