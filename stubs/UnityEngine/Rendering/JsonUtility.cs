// Stand-in for UnityEngine.JsonUtility: writes the serialized fields of an object as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Type[] valueStructs = { typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color), typeof(Color32) };

        /// <summary>Public and [SerializeField] fields in declaration order (base class first), as the engine's
        /// serializer sees them; null strings, lists and nested objects are written empty.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            // Unity throws an ArgumentException for an engine object that is not a MonoBehaviour
            // or ScriptableObject. This stub writes that object's fields instead.
            if (obj == null) return "";
            var json = new StringBuilder();
            WriteObject(json, obj, obj.GetType(), prettyPrint, 0);
            return json.ToString();
        }

        static void WriteObject(StringBuilder json, object value, Type type, bool pretty, int depth)
        {
            var fields = new List<FieldInfo>();
            if (depth <= MaxDepth)
            {
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType))
                            fields.Add(f);
            }
            if (fields.Count == 0) { json.Append("{}"); return; }
            if (value == null) value = Activator.CreateInstance(type, true);
            json.Append('{');
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0) json.Append(',');
                NewLine(json, pretty, depth + 1);
                WriteString(json, fields[i].Name);
                json.Append(pretty ? ": " : ":");
                WriteValue(json, fields[i].GetValue(value), fields[i].FieldType, pretty, depth + 1);
            }
            NewLine(json, pretty, depth);
            json.Append('}');
        }

        static void WriteValue(StringBuilder json, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) WriteString(json, (string)value ?? "");
            else if (type == typeof(bool)) json.Append((bool)value ? "true" : "false");
            else if (type == typeof(float)) json.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) json.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsEnum) json.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (typeof(Object).IsAssignableFrom(type))
            {
                var reference = (Object)value;
                json.Append('{');
                NewLine(json, pretty, depth + 1);
                json.Append(pretty ? "\"instanceID\": " : "\"instanceID\":").Append(reference ? reference.GetInstanceID() : 0);
                NewLine(json, pretty, depth);
                json.Append('}');
            }
            else if (ElementType(type) is Type element)
            {
                var items = (IList)value;
                if (items == null || items.Count == 0) { json.Append("[]"); return; }
                json.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) json.Append(',');
                    NewLine(json, pretty, depth + 1);
                    WriteValue(json, items[i], element, pretty, depth + 1);
                }
                NewLine(json, pretty, depth);
                json.Append(']');
            }
            else WriteObject(json, value, type, pretty, depth);
        }

        static bool Serializable(Type type)
        {
            if (type == typeof(string) || type.IsEnum || typeof(Object).IsAssignableFrom(type) || Array.IndexOf(valueStructs, type) >= 0) return true;
            if (type.IsPrimitive) return type != typeof(IntPtr) && type != typeof(UIntPtr) && type != typeof(char);
            if (ElementType(type) is Type element) return ElementType(element) == null && Serializable(element);
            return !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type) && type.Assembly != typeof(object).Assembly
                && type.IsDefined(typeof(SerializableAttribute), false);
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        static void NewLine(StringBuilder json, bool pretty, int depth)
        {
            if (pretty) json.Append('\n').Append(' ', depth * 4);
        }

        static void WriteString(StringBuilder json, string text)
        {
            json.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    case '\b': json.Append("\\b"); break;
                    case '\f': json.Append("\\f"); break;
                    default:
                        if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                        else json.Append(c);
                        break;
                }
            }
            json.Append('"');
        }
    }
}
