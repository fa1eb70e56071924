// Stand-in for the Unity engine (UnityEngine): JsonUtility with Unity's field rules. Serialized
// are the instance fields that are public (and not [NonSerialized]) or carry [SerializeField],
// are not readonly, and whose type is a primitive, string, enum, a [Serializable] class or struct
// of the code's own, or an array or List<> of those; every other field is skipped. FromJson
// creates the object with its constructor, fills the fields named in the text, skips unknown
// keys and throws ArgumentException on text that is not JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            if (IsValue(typeof(T)) || IsList(typeof(T)) || typeof(Object).IsAssignableFrom(typeof(T))) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + typeof(T).Name + ".'");
            int i = 0; object tree = Parse(json, ref i); Space(json, ref i);
            if (i < json.Length) throw new ArgumentException("JSON parse error: The document root must not follow by other values.");
            if (!(tree is Dictionary<string, object> map)) throw new ArgumentException("JSON must represent an object type.");
            object target = Activator.CreateInstance(typeof(T), true);
            Fill(target, map, 0);
            return (T)target;
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null || IsValue(obj.GetType()) || IsList(obj.GetType())) return "";
            var b = new StringBuilder(); WriteObject(b, obj, prettyPrint, 0); return b.ToString();
        }

        static bool IsValue(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        static bool IsList(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool Serializable(Type t, bool element = false)
        {
            if (IsValue(t)) return true;
            if (!element && IsList(t)) return Element(t).IsArray == false && !IsList(Element(t)) && Serializable(Element(t), true);
            if (typeof(Object).IsAssignableFrom(t)) return false;
            return !t.IsAbstract && !IsList(t) && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>(); for (var c = t; c != null && c != typeof(object) && c != typeof(Object); c = c.BaseType) chain.Insert(0, c);
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType)) yield return f;
        }

        static void Fill(object target, Dictionary<string, object> map, int depth)
        {
            if (depth > 10) return;
            foreach (var f in Fields(target.GetType()))
            {
                object raw; bool found = map.TryGetValue(f.Name, out raw);
                if (!found) foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false)) if (found = map.TryGetValue(old.oldName, out raw)) break;
                if (!found) continue;
                if (Convert(raw, f.FieldType, depth, out object value)) f.SetValue(target, value);
            }
        }

        static bool Convert(object raw, Type t, int depth, out object value)
        {
            value = null;
            if (raw == null) return !t.IsValueType;
            if (t == typeof(string)) { if (raw is string s) value = s; else if (raw is Number n) value = n.Text; else if (raw is bool b) value = b ? "true" : "false"; else return false; return true; }
            if (t == typeof(bool)) { if (raw is bool b) { value = b; return true; } if (raw is Number n) { value = n.Text != "0"; return true; } return false; }
            if (t.IsPrimitive || t.IsEnum)
            {
                string text = raw is Number n ? n.Text : raw as string; if (text == null) return false;
                Type target = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                try
                {
                    if (target == typeof(float) || target == typeof(double)) value = System.Convert.ChangeType(double.Parse(text, NumberStyles.Float, Inv), target, Inv);
                    else if (target == typeof(char)) value = (char)long.Parse(text, Inv);
                    else value = System.Convert.ChangeType(decimal.Parse(text, NumberStyles.Float, Inv), target, Inv);
                }
                catch (Exception) { return false; }
                if (t.IsEnum) value = Enum.ToObject(t, value);
                return true;
            }
            if (IsList(t))
            {
                if (!(raw is List<object> items)) return false;
                Type e = Element(t); var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var item in items) list.Add(Convert(item, e, depth + 1, out object v) ? v : e.IsValueType ? Activator.CreateInstance(e) : null);
                if (t.IsArray) { var array = Array.CreateInstance(e, list.Count); list.CopyTo(array, 0); value = array; } else value = list;
                return true;
            }
            if (!(raw is Dictionary<string, object> map)) return false;
            value = Activator.CreateInstance(t, true); Fill(value, map, depth + 1); return true;
        }

        static void WriteObject(StringBuilder b, object obj, bool pretty, int depth)
        {
            b.Append('{'); bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!first) b.Append(','); first = false;
                Line(b, pretty, depth + 1); Quote(b, f.Name); b.Append(pretty ? ": " : ":");
                WriteValue(b, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) Line(b, pretty, depth);
            b.Append('}');
        }

        static void WriteValue(StringBuilder b, object value, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) Quote(b, (string)value ?? "");
            else if (t == typeof(bool)) b.Append((bool)value ? "true" : "false");
            else if (t == typeof(float)) b.Append(((float)value).ToString("R", Inv));
            else if (t == typeof(double)) b.Append(((double)value).ToString("R", Inv));
            else if (t == typeof(char)) b.Append(((int)(char)value).ToString(Inv));
            else if (t.IsPrimitive || t.IsEnum) b.Append(System.Convert.ToString(t.IsEnum ? System.Convert.ChangeType(value, Enum.GetUnderlyingType(t), Inv) : value, Inv));
            else if (IsList(t))
            {
                b.Append('['); int n = 0; Type e = Element(t);
                if (value != null) foreach (var item in (IList)value) { if (n++ > 0) b.Append(','); Line(b, pretty, depth + 1); WriteValue(b, item, e, pretty, depth + 1); }
                if (n > 0) Line(b, pretty, depth);
                b.Append(']');
            }
            else if (depth > 10) b.Append("{}");
            else WriteObject(b, value ?? Activator.CreateInstance(t, true), pretty, depth);
        }

        static void Line(StringBuilder b, bool pretty, int depth) { if (pretty) b.Append('\n').Append(' ', depth * 4); }

        static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c); break;
                }
            b.Append('"');
        }

        /// <summary>A JSON number kept as its text, so long values keep every digit.</summary>
        sealed class Number { public string Text; }

        static void Space(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static ArgumentException Error(string s, int i) => new ArgumentException("JSON parse error: Invalid value at offset " + i + ".");

        static object Parse(string s, ref int i)
        {
            Space(s, ref i); if (i >= s.Length) throw Error(s, i);
            char c = s[i];
            if (c == '{')
            {
                var map = new Dictionary<string, object>(); i++; Space(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return map; }
                for (;;)
                {
                    Space(s, ref i); if (i >= s.Length || s[i] != '"') throw Error(s, i);
                    string key = ReadString(s, ref i); Space(s, ref i);
                    if (i >= s.Length || s[i++] != ':') throw Error(s, i);
                    map[key] = Parse(s, ref i); Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return map; }
                    throw Error(s, i);
                }
            }
            if (c == '[')
            {
                var list = new List<object>(); i++; Space(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                for (;;)
                {
                    list.Add(Parse(s, ref i)); Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    throw Error(s, i);
                }
            }
            if (c == '"') return ReadString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || "+-.eE".IndexOf(s[i]) >= 0)) i++;
            string text = s.Substring(start, i - start);
            if (!double.TryParse(text, NumberStyles.Float, Inv, out _)) throw Error(s, start);
            return new Number { Text = text };
        }

        static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length; return true;
        }

        static string ReadString(string s, ref int i)
        {
            var b = new StringBuilder(); i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': if (i + 4 > s.Length) throw Error(s, i); b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, Inv)); i += 4; break;
                    default: b.Append(e); break;
                }
            }
            throw Error(s, i);
        }
    }
}
