// Stand-in for Unity's UnityEngine.JsonUtility (see README): public and [SerializeField] fields, arrays,
// List<T>, nested [Serializable] types; Object references written as {"instanceID":n} and not read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            // Unity's own ToJson guard checks a different case: it throws for engine Object types
            // other than MonoBehaviour and ScriptableObject. This stub lets those types through
            // and writes them field by field, and throws here for plain values, strings, arrays
            // and lists instead.
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || SerialFields.IsListType(t))
            {
                throw new ArgumentException("JsonUtility.ToJson does not support engine types or plain values/arrays.");
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    WriteObject(w, obj, t, 0);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
            {
                foreach (FieldInfo f in SerialFields.FieldsOf(t))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
                return;
            }
            if (type.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            if (type.IsPrimitive)
            {
                WritePrimitive(w, value);
                return;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type.IsArray || SerialFields.IsListType(type))
            {
                Type elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value) WriteValue(w, item, elem, depth + 1);
                }
                w.WriteEndArray();
                return;
            }
            if (value == null) value = SerialFields.NewInstance(type);
            WriteObject(w, value, value.GetType(), depth);
        }

        static void WritePrimitive(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case bool b: w.WriteBooleanValue(b); break;
                case float f:
                    if (float.IsNaN(f) || float.IsInfinity(f)) w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                    else w.WriteNumberValue(f);
                    break;
                case double d:
                    if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                    else w.WriteNumberValue(d);
                    break;
                case char c: w.WriteNumberValue((int)c); break;
                case ulong ul: w.WriteNumberValue(ul); break;
                default: w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            }
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Only Object types are rejected here. Unity throws this same ArgumentException for
            // abstract types too, while this stub passes them on to SerialFields.NewInstance.
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            object result = SerialFields.NewInstance(type);
            using (JsonDocument doc = Parse(json))
            {
                result = ReadInto(doc.RootElement, result, type, 0);
            }
            return result;
        }

        static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        static object ReadInto(JsonElement e, object target, Type t, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object || depth > 10) return target;
            foreach (FieldInfo f in SerialFields.FieldsOf(t))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                object current = f.GetValue(target);
                object value = ReadValue(v, f.FieldType, current, depth + 1, out bool ok);
                if (ok) f.SetValue(target, value);
            }
            return target;
        }

        static object ReadValue(JsonElement v, Type type, object current, int depth, out bool ok)
        {
            ok = true;
            try
            {
                if (type == typeof(string))
                {
                    if (v.ValueKind == JsonValueKind.String) return v.GetString();
                    if (v.ValueKind == JsonValueKind.Null) return "";
                    return v.GetRawText();
                }
                if (type == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True) return true;
                    if (v.ValueKind == JsonValueKind.False) return false;
                    if (v.ValueKind == JsonValueKind.Number) return v.GetDouble() != 0;
                    ok = false;
                    return null;
                }
                if (type.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, v.GetInt64());
                    if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), out object ev)) return ev;
                    ok = false;
                    return null;
                }
                if (type.IsPrimitive)
                {
                    double d;
                    if (v.ValueKind == JsonValueKind.Number)
                    {
                        if (type == typeof(long) && v.TryGetInt64(out long l)) return l;
                        if (type == typeof(ulong) && v.TryGetUInt64(out ulong ul)) return ul;
                        d = v.GetDouble();
                    }
                    else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    {
                    }
                    else
                    {
                        ok = false;
                        return null;
                    }
                    if (type == typeof(char)) return (char)(int)d;
                    if (type == typeof(float)) return (float)d;
                    if (type == typeof(double)) return d;
                    return Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
                }
                if (type.IsArray || SerialFields.IsListType(type))
                {
                    Type elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    List<object> items = new List<object>();
                    if (v.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in v.EnumerateArray())
                        {
                            object read = ReadValue(item, elem, null, depth + 1, out bool itemOk);
                            items.Add(itemOk ? read : (elem.IsValueType ? Activator.CreateInstance(elem) : null));
                        }
                    }
                    if (type.IsArray)
                    {
                        Array arr = Array.CreateInstance(elem, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
                    IList list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) list.Add(item);
                    return list;
                }
                if (typeof(Object).IsAssignableFrom(type))
                {
                    ok = false;
                    return null;
                }
                object target = current ?? SerialFields.NewInstance(type);
                return ReadInto(v, target, type, depth);
            }
            catch (Exception)
            {
                ok = false;
                return null;
            }
        }
    }
}
