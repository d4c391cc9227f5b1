// A stand-in for the Unity engine: JsonUtility. Public and [SerializeField] fields of [Serializable] types (and of the
// object's own type), in declaration order with base-class fields first; arrays and List<T>; nested serializable
// types; enums as numbers; Unity value structs (Vector3, Color...) as objects of their fields; floats in their
// shortest round-trip form, invariant culture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || t.IsEnum) throw new ArgumentException("JSON must represent an object type.");
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Activator.CreateInstance(type, true);
            using (var doc = Parse(json)) ReadObject(doc.RootElement, obj, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            using (var doc = Parse(json)) ReadObject(doc.RootElement, objectToOverwrite, 0);
        }

        static JsonDocument Parse(string json)
            => JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

        // ---- which fields ----
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var f)) return f;
            var chain = new List<Type>();
            for (var b = type; b != null && b != typeof(object) && b != typeof(ValueType) && b.Assembly != typeof(Object).Assembly; b = b.BaseType)
                chain.Insert(0, b);
            if (chain.Count == 0) chain.Add(type);   // the stand-in's own value types (Vector3, Color...)
            var list = new List<FieldInfo>();
            foreach (var b in chain)
                foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsInitOnly || fi.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false) && b.Assembly != typeof(Object).Assembly) continue;
                    if (!IsSerializable(fi.FieldType, true)) continue;
                    list.Add(fi);
                }
            return s_Fields[type] = list.ToArray();
        }

        // The stand-in's own value types keep private m_ fields (Rect, Vector2Int): written under Unity's names (x, y, width...).
        static string JsonName(FieldInfo f)
        {
            if (f.IsPublic || !f.Name.StartsWith("m_")) return f.Name;
            var n = f.Name.Substring(2);
            if (n == "XMin" || n == "YMin") n = n.Substring(0, 1);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
        }

        // ---- writing ----
        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            var fields = FieldsOf(obj.GetType());
            sb.Append('{');
            bool first = true;
            foreach (var f in fields)
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, JsonName(f));
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                var o = v as Object;
                sb.Append("{\"instanceID\":").Append(o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v as IList;
                sb.Append('[');
                if (items != null && items.Count > 0)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, items[i], et, pretty, depth + 1);
                    }
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
                return;
            }
            if (depth > MaxDepth) { sb.Append("{}"); return; }
            if (v == null) v = Activator.CreateInstance(t, true);   // Unity has no null for nested serializable classes
            WriteObject(sb, v, pretty, depth);
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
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

        // ---- reading ----
        static void ReadObject(JsonElement e, object obj, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON parse error: the root is not an object.");
            foreach (var f in FieldsOf(obj.GetType()))
            {
                if (!e.TryGetProperty(JsonName(f), out var p)) continue;
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                f.SetValue(obj, ReadValue(p, f.FieldType, f.GetValue(obj), depth + 1));
            }
        }

        static object ReadValue(JsonElement e, Type t, object existing, int depth)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (t.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.String && Enum.TryParse(t, e.GetString(), true, out var ev)) return ev;
                return Enum.ToObject(t, e.ValueKind == JsonValueKind.Number ? (e.TryGetInt64(out var l) ? l : (long)e.GetDouble()) : 0);
            }
            if (t == typeof(float)) return (float)Number(e);
            if (t == typeof(double)) return Number(e);
            if (t == typeof(char)) return (char)(long)Number(e);
            if (t.IsPrimitive)
            {
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var li)) return Convert.ChangeType(li, t, CultureInfo.InvariantCulture);
                return Convert.ChangeType(Math.Truncate(Number(e)), t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray)
            {
                var et = t.GetElementType();
                if (e.ValueKind != JsonValueKind.Array) return Array.CreateInstance(et, 0);
                var arr = Array.CreateInstance(et, e.GetArrayLength());
                int i = 0;
                foreach (var item in e.EnumerateArray()) arr.SetValue(ReadValue(item, et, null, depth + 1), i++);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                if (e.ValueKind == JsonValueKind.Array)
                    foreach (var item in e.EnumerateArray()) list.Add(ReadValue(item, et, null, depth + 1));
                return list;
            }
            object target = existing ?? Activator.CreateInstance(t, true);
            if (e.ValueKind == JsonValueKind.Object && depth <= MaxDepth) ReadObject(e, target, depth);
            return target;
        }

        static double Number(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return 1;
                case JsonValueKind.String:
                    var s = e.GetString();
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                    if (s == "NaN") return double.NaN;
                    if (s == "Infinity") return double.PositiveInfinity;
                    if (s == "-Infinity") return double.NegativeInfinity;
                    return 0;
                default: return 0;
            }
        }
    }
}
