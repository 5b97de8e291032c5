// Stand-in for the MiniJSON plugin (namespace MiniJSON, static class Json) as the game calls it:
// Deserialize/Serialize plus the GetValue/GetValueAsArray look-ups the game calls on Json itself.
// Parsing is handed on to System.Text.Json; the JSON values come back as MiniJSON's plain objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
    /// <summary>
    /// JSON text to and from plain objects: objects are Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, integral numbers long, other numbers double, then string, bool and null.
    /// </summary>
    public static class Json
    {
        static readonly JsonDocumentOptions sParseOptions = new JsonDocumentOptions { MaxDepth = 256 };

        /// <summary>
        /// Parses a JSON text. Null, empty or malformed text gives null.
        /// </summary>
        public static object Deserialize(string json)
        {
            if (json == null)
                return null;

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json, sParseOptions))
                {
                    return ToPlain(doc.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static object ToPlain(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                        dict[property.Name] = ToPlain(property.Value);
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                        list.Add(ToPlain(item));
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long asLong;
                    if (element.TryGetInt64(out asLong))
                        return asLong;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes a value as JSON text. Dictionaries become objects (keys by ToString), lists and
        /// arrays become arrays, numbers are written in the invariant culture, and any other
        /// value is written as the string of its ToString. With prettyPrint the text is indented
        /// by tabs, starting at indentLevel.
        /// </summary>
        public static string Serialize(object obj, bool prettyPrint = false, int indentLevel = 0)
        {
            var builder = new StringBuilder();
            new Serializer(builder, prettyPrint).WriteValue(obj, indentLevel);
            return builder.ToString();
        }

        /// <summary>
        /// The value under key in a JSON object, converted to T; defaultValue when json is not an
        /// object, the key is missing, the value is null or cannot be converted.
        /// </summary>
        public static T GetValue<T>(object json, string key, T defaultValue = default(T))
        {
            var dict = json as IDictionary<string, object>;
            object value;
            if (dict == null || key == null || !dict.TryGetValue(key, out value))
                return defaultValue;

            T converted;
            return TryConvert(value, out converted) ? converted : defaultValue;
        }

        /// <summary>
        /// The array under key in a JSON object, each element converted to T; null when json is
        /// not an object, the key is missing or its value is not an array. Elements that cannot
        /// be converted become default(T).
        /// </summary>
        public static T[] GetValueAsArray<T>(object json, string key)
        {
            var dict = json as IDictionary<string, object>;
            object value;
            if (dict == null || key == null || !dict.TryGetValue(key, out value))
                return null;

            var list = value as IList;
            if (list == null)
                return null;

            var result = new T[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                T converted;
                result[i] = TryConvert(list[i], out converted) ? converted : default(T);
            }
            return result;
        }

        static bool TryConvert<T>(object value, out T converted)
        {
            converted = default(T);
            if (value == null)
                return false;

            if (value is T)
            {
                converted = (T)value;
                return true;
            }

            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (target.IsEnum)
                {
                    if (value is string)
                        converted = (T)Enum.Parse(target, (string)value, true);
                    else
                        converted = (T)Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    converted = (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        sealed class Serializer
        {
            readonly StringBuilder mBuilder;
            readonly bool mPretty;

            public Serializer(StringBuilder builder, bool pretty)
            {
                mBuilder = builder;
                mPretty = pretty;
            }

            public void WriteValue(object value, int indent)
            {
                if (value == null)
                {
                    mBuilder.Append("null");
                }
                else if (value is string)
                {
                    WriteString((string)value);
                }
                else if (value is bool)
                {
                    mBuilder.Append((bool)value ? "true" : "false");
                }
                else if (value is IDictionary)
                {
                    WriteObject((IDictionary)value, indent);
                }
                else if (value is IList)
                {
                    WriteArray((IList)value, indent);
                }
                else if (value is char)
                {
                    WriteString(value.ToString());
                }
                else if (value is float)
                {
                    WriteDouble((float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
                }
                else if (value is double)
                {
                    WriteDouble((double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
                }
                else if (value is int || value is uint || value is long || value is ulong
                    || value is short || value is ushort || value is byte || value is sbyte || value is decimal)
                {
                    mBuilder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    WriteString(value.ToString());
                }
            }

            void WriteDouble(double value, string text)
            {
                // JSON has no NaN or infinities.
                if (double.IsNaN(value) || double.IsInfinity(value))
                    mBuilder.Append("null");
                else
                    mBuilder.Append(text);
            }

            void WriteObject(IDictionary dict, int indent)
            {
                mBuilder.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dict)
                {
                    if (!first)
                        mBuilder.Append(',');
                    first = false;
                    NewLine(indent + 1);
                    WriteString(entry.Key.ToString());
                    mBuilder.Append(mPretty ? ": " : ":");
                    WriteValue(entry.Value, indent + 1);
                }
                if (!first)
                    NewLine(indent);
                mBuilder.Append('}');
            }

            void WriteArray(IList list, int indent)
            {
                mBuilder.Append('[');
                for (int i = 0; i < list.Count; ++i)
                {
                    if (i > 0)
                        mBuilder.Append(',');
                    NewLine(indent + 1);
                    WriteValue(list[i], indent + 1);
                }
                if (list.Count > 0)
                    NewLine(indent);
                mBuilder.Append(']');
            }

            void NewLine(int indent)
            {
                if (!mPretty)
                    return;
                mBuilder.Append('\n');
                mBuilder.Append('\t', Math.Max(0, indent));
            }

            void WriteString(string text)
            {
                mBuilder.Append('"');
                foreach (char c in text)
                {
                    switch (c)
                    {
                        case '"': mBuilder.Append("\\\""); break;
                        case '\\': mBuilder.Append("\\\\"); break;
                        case '\b': mBuilder.Append("\\b"); break;
                        case '\f': mBuilder.Append("\\f"); break;
                        case '\n': mBuilder.Append("\\n"); break;
                        case '\r': mBuilder.Append("\\r"); break;
                        case '\t': mBuilder.Append("\\t"); break;
                        default:
                            if (c < ' ')
                                mBuilder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else
                                mBuilder.Append(c);
                            break;
                    }
                }
                mBuilder.Append('"');
            }
        }
    }
}
