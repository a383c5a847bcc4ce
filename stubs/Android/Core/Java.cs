// Stand-in for the Java side of Mono.Android (Java.Lang.Object, Class, Boolean, Java.Util.Concurrent)
// and for Android's org.json (JSONArray, JSONObject), the latter on System.Text.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Mono.Android's Java.Lang.Object wraps a Java peer handle that Dispose releases; this one
        /// holds no peer, so disposing releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }

    public sealed class Class : Object
    {
        internal Type Type { get; private set; }

        public static Class FromType(Type type)
        {
            return new Class { Type = type };
        }
    }

    public sealed class Boolean : Object
    {
        readonly bool value;

        public Boolean(bool value) { this.value = value; }


        public static explicit operator Boolean(bool value) { return new Boolean(value); }

        public override string ToString() { return value ? "true" : "false"; }
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutorService { }
}

namespace Org.Json
{
    public class JSONException : Exception
    {
        public JSONException(string message) : base(message) { }
    }

    public class JSONArray : Java.Lang.Object
    {
        readonly List<object> items = new List<object>();

        public JSONArray() { }

        public JSONArray(string json)
        {
            using (var doc = Json.Parse(json, JsonValueKind.Array))
                foreach (var e in doc.RootElement.EnumerateArray())
                    items.Add(Json.From(e));
        }

        public JSONArray Put(object value)
        {
            items.Add(value);
            return this;
        }

        public int Length() { return items.Count; }

        public object Get(int index)
        {
            if (index < 0 || index >= items.Count)
                throw new JSONException("Index " + index + " out of range [0.." + items.Count + ")");
            if (items[index] == null)
                throw new JSONException("Value at " + index + " is null.");
            return items[index];
        }

        public string GetString(int index)
        {
            var v = Get(index);
            return v as string ?? Json.Text(v);
        }

        public override string ToString()
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Json.Write(sb, items[i]);
            }
            return sb.Append(']').ToString();
        }
    }

    public class JSONObject : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        readonly List<string> keys = new List<string>();

        public JSONObject() { }

        public JSONObject(string json)
        {
            using (var doc = Json.Parse(json, JsonValueKind.Object))
                foreach (var p in doc.RootElement.EnumerateObject())
                    Put(p.Name, Json.From(p.Value));
        }

        public JSONObject Put(string name, object value)
        {
            if (name == null) throw new JSONException("Names must be non-null");
            if (value == null)
            {
                if (map.Remove(name)) keys.Remove(name);
                return this;
            }
            if (!map.ContainsKey(name)) keys.Add(name);
            map[name] = value;
            return this;
        }

        public string GetString(string name)
        {
            if (!map.TryGetValue(name, out var v))
                throw new JSONException("No value for " + name);
            return v as string ?? Json.Text(v);
        }

        public override string ToString()
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Json.Quote(sb, keys[i]);
                sb.Append(':');
                Json.Write(sb, map[keys[i]]);
            }
            return sb.Append('}').ToString();
        }
    }

    static class Json
    {
        // JSON null inside a parsed array or object (Java's JSONObject.NULL).
        internal static readonly object Null = new object();

        internal static JsonDocument Parse(string json, JsonValueKind kind)
        {
            JsonDocument doc;
            // System.Text.Json parses strictly, so input that Android's lenient JSONTokener
            // accepts, such as single-quoted or unquoted strings or comments, throws JSONException
            // here.
            try { doc = JsonDocument.Parse(json ?? ""); }
            catch (JsonException e) { throw new JSONException(e.Message); }
            if (doc.RootElement.ValueKind != kind)
            {
                doc.Dispose();
                throw new JSONException("Value is not a JSON " + (kind == JsonValueKind.Array ? "array" : "object"));
            }
            return doc;
        }

        internal static object From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Array: return new JSONArray(e.GetRawText());
                case JsonValueKind.Object: return new JSONObject(e.GetRawText());
                case JsonValueKind.Number:
                    if (e.TryGetInt32(out int i)) return i;
                    if (e.TryGetInt64(out long l)) return l;
                    return e.GetDouble();
                default: return Null;
            }
        }

        internal static string Text(object v)
        {
            if (v == Null) return "null";
            if (v is bool b) return b ? "true" : "false";
            if (v is double d && d == Math.Floor(d) && Math.Abs(d) < 9e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
        }

        internal static void Write(StringBuilder sb, object v)
        {
            if (v == null || v == Null || v is bool || v is JSONArray || v is JSONObject || (v is IFormattable && !(v is Enum) && !(v is DateTime)))
                sb.Append(v == null ? "null" : Text(v));
            else
                Quote(sb, v.ToString());
        }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            // Android's JSONStringer also escapes '/' as "\/"; this writer leaves '/' as it is, so
            // ToString output can differ from Android's for strings containing slashes.
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
