// Stand-in for FullSerializer.fsSerializer (FullSerializer JSON library): reflection over fields to and from fsData.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FullSerializer
{
    /// <summary>
    /// Writes public instance fields and non-public ones marked [SerializeField] or [fsProperty],
    /// skipping [fsIgnore] and [NonSerialized]. A value whose type differs from the declared one
    /// carries "$type" (the type's full name), with "$content" when the value is not an object.
    /// </summary>
    public class fsSerializer
    {
        public const string TypeKey = "$type";
        public const string ContentKey = "$content";
        public const string VersionKey = "$version";

        private const int MaxDepth = 128;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly ConcurrentDictionary<Type, List<(FieldInfo field, string name)>> fieldCache = new();
        private static readonly ConcurrentDictionary<string, Type> typeCache = new();

        public fsResult TrySerialize<T>(T instance, out fsData data) => TrySerialize(typeof(T), instance, out data);

        public fsResult TrySerialize(Type storageType, object instance, out fsData data)
        {
            try
            {
                var result = fsResult.Success;
                data = Write(storageType ?? typeof(object), instance, 0, ref result);
                return result;
            }
            catch (Exception e)
            {
                data = new fsData();
                return fsResult.Fail(e.Message);
            }
        }

        public fsResult TryDeserialize<T>(fsData data, ref T instance)
        {
            object boxed = instance;
            var result = TryDeserialize(data, typeof(T), ref boxed);
            if (result.Succeeded) instance = boxed == null ? default : (T)boxed;
            return result;
        }

        public fsResult TryDeserialize(fsData data, Type storageType, ref object result)
        {
            try
            {
                var messages = fsResult.Success;
                result = Read(data, storageType ?? typeof(object), result, ref messages);
                return messages;
            }
            catch (Exception e)
            {
                return fsResult.Fail(e.Message);
            }
        }

        // --- writing --------------------------------------------------------------------------

        private fsData Write(Type storageType, object value, int depth, ref fsResult result)
        {
            if (value == null) return new fsData();
            // Cycles end only at this depth limit, and TrySerialize turns the exception into a
            // failed result; FullSerializer instead writes a repeated reference once under "$id"
            // and later as "$ref", so cycles and shared objects survive a round trip, whereas
            // reading here builds a separate object for each occurrence.
            if (depth > MaxDepth) throw new InvalidOperationException("Object graph too deep (cycle?) at " + storageType);

            Type type = value.GetType();
            if (IsEngineObject(type))
            {
                result.AddMessage($"Reference to engine object of type {type} not serialized.");
                return new fsData();
            }

            Type underlying = Nullable.GetUnderlyingType(storageType);
            bool polymorphic = type != storageType && type != underlying;
            fsData data = WriteValue(type, value, depth, ref result);

            if (!polymorphic) return data;
            if (data.IsDictionary && !data.AsDictionary.ContainsKey(TypeKey))
            {
                var dict = new Dictionary<string, fsData>(StringComparer.Ordinal) { [TypeKey] = new fsData(TypeName(type)) };
                foreach (var pair in data.AsDictionary) dict[pair.Key] = pair.Value;
                return new fsData(dict);
            }
            var wrapped = fsData.CreateDictionary();
            wrapped.AsDictionary[TypeKey] = new fsData(TypeName(type));
            wrapped.AsDictionary[ContentKey] = data;
            return wrapped;
        }

        /// <summary>
        /// Handling is chosen only by this fixed set of type checks; FullSerializer first consults
        /// its converters, including ones registered with AddConverter, and runs object processors,
        /// and neither hook exists here.
        /// </summary>
        private fsData WriteValue(Type type, object value, int depth, ref fsResult result)
        {
            switch (value)
            {
                case string s: return new fsData(s);
                case bool b: return new fsData(b);
                case char c: return new fsData(c.ToString());
                case float f: return new fsData(double.Parse(f.ToString("R", Invariant), Invariant));
                case double d: return new fsData(d);
                case decimal m: return new fsData((double)m);
                case Enum e: return new fsData(e.ToString());
                case Type t: return new fsData(TypeName(t));
                case DateTime dt: return new fsData(dt.ToString("o", Invariant));
                case Guid g: return new fsData(g.ToString());
            }
            if (type.IsPrimitive)
            {
                if (value is ulong ul && ul > long.MaxValue) return new fsData(ul);
                return new fsData(Convert.ToInt64(value, Invariant));
            }

            if (TryGetDictionaryTypes(type, out Type keyType, out Type valueType))
            {
                var entries = (IDictionary)value;
                if (IsKeyText(keyType))
                {
                    var dict = fsData.CreateDictionary();
                    foreach (DictionaryEntry entry in entries)
                        dict.AsDictionary[KeyToText(entry.Key)] = Write(valueType, entry.Value, depth + 1, ref result);
                    return dict;
                }
                var pairs = fsData.CreateList();
                foreach (DictionaryEntry entry in entries)
                {
                    var pair = fsData.CreateDictionary();
                    pair.AsDictionary["Key"] = Write(keyType, entry.Key, depth + 1, ref result);
                    pair.AsDictionary["Value"] = Write(valueType, entry.Value, depth + 1, ref result);
                    pairs.AsList.Add(pair);
                }
                return pairs;
            }

            if (TryGetElementType(type, out Type elementType))
            {
                var list = fsData.CreateList();
                foreach (object item in (IEnumerable)value)
                    list.AsList.Add(Write(elementType, item, depth + 1, ref result));
                return list;
            }

            var obj = fsData.CreateDictionary();
            // The version is written as "$version", but Read ignores it and PreviousModels, unlike
            // FullSerializer, which reads older data into the listed previous model and builds the
            // current type from it.
            var version = type.GetCustomAttribute<fsObjectAttribute>();
            if (!string.IsNullOrEmpty(version?.VersionString))
                obj.AsDictionary[VersionKey] = new fsData(version.VersionString);
            foreach (var (field, name) in GetFields(type))
                obj.AsDictionary[name] = Write(field.FieldType, field.GetValue(value), depth + 1, ref result);
            return obj;
        }

        // --- reading --------------------------------------------------------------------------

        private object Read(fsData data, Type storageType, object existing, ref fsResult result)
        {
            if (data == null || data.IsNull)
                return null;

            Type type = storageType;
            if (data.IsDictionary && data.AsDictionary.TryGetValue(TypeKey, out fsData typeData) && typeData.IsString)
            {
                Type named = FindType(typeData.AsString);
                if (named == null)
                    result.AddMessage($"Unable to find type \"{typeData.AsString}\"; using {storageType}.");
                else if (!storageType.IsAssignableFrom(named) && Nullable.GetUnderlyingType(storageType) != named)
                    result.AddMessage($"Ignoring type \"{named}\": it is not assignable to {storageType}.");
                else
                    type = named;

                if (data.AsDictionary.TryGetValue(ContentKey, out fsData content))
                    return ReadValue(content, type, null, ref result);
            }

            if (type == typeof(object))
                return ReadUntyped(data, ref result);

            return ReadValue(data, type, existing != null && type.IsInstanceOfType(existing) ? existing : null, ref result);
        }

        private object ReadValue(fsData data, Type type, object existing, ref fsResult result)
        {
            if (data.IsNull) return null;
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) type = underlying;
            if (type == typeof(object)) return ReadUntyped(data, ref result);
            if (IsEngineObject(type)) return null;

            if (type == typeof(string)) return data.IsString ? data.AsString : Scalar(data)?.ToString();
            if (type == typeof(bool)) return data.IsBool ? data.AsBool : Convert.ToBoolean(Scalar(data), Invariant);
            if (type == typeof(char)) { string s = Convert.ToString(Scalar(data), Invariant); return string.IsNullOrEmpty(s) ? '\0' : s[0]; }
            if (type.IsEnum)
                return data.IsString ? Enum.Parse(type, data.AsString, true) : Enum.ToObject(type, Convert.ToInt64(Scalar(data), Invariant));
            if (type == typeof(Type)) return FindType(data.AsString);
            if (type == typeof(DateTime)) return DateTime.Parse(data.AsString, Invariant, DateTimeStyles.RoundtripKind);
            if (type == typeof(Guid)) return Guid.Parse(data.AsString);
            if (type.IsPrimitive || type == typeof(decimal))
            {
                object scalar = Scalar(data);
                if (scalar is string text && (type == typeof(float) || type == typeof(double)))
                    scalar = double.Parse(text, NumberStyles.Float, Invariant);
                return Convert.ChangeType(scalar, type, Invariant);
            }

            if (TryGetDictionaryTypes(type, out Type keyType, out Type valueType))
            {
                var dict = (IDictionary)CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : type);
                if (data.IsDictionary)
                {
                    foreach (var pair in data.AsDictionary)
                        dict[TextToKey(pair.Key, keyType)] = Read(pair.Value, valueType, null, ref result);
                }
                else
                {
                    foreach (var entry in data.AsList)
                    {
                        var pair = entry.AsDictionary;
                        dict[Read(pair["Key"], keyType, null, ref result)] = Read(pair.TryGetValue("Value", out var v) ? v : null, valueType, null, ref result);
                    }
                }
                return dict;
            }

            if (TryGetElementType(type, out Type elementType))
            {
                var items = new List<object>();
                foreach (var item in data.AsList)
                    items.Add(Read(item, elementType, null, ref result));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                Type concrete = type.IsInterface ? typeof(List<>).MakeGenericType(elementType) : type;
                object collection = CreateInstance(concrete);
                MethodInfo add = concrete.GetMethod("Add", new[] { elementType });
                foreach (var item in items) add.Invoke(collection, new[] { item });
                return collection;
            }

            if (!data.IsDictionary)
                throw new InvalidOperationException($"Expected an object for {type}, got {data.Type}.");

            object instance = existing ?? CreateInstance(type);
            var members = data.AsDictionary;
            foreach (var (field, name) in GetFields(type))
            {
                if (members.TryGetValue(name, out fsData fieldData))
                    field.SetValue(instance, Read(fieldData, field.FieldType, field.GetValue(instance), ref result));
            }
            return instance;
        }

        private object ReadUntyped(fsData data, ref fsResult result)
        {
            switch (data.Type)
            {
                case fsDataType.Null: return null;
                case fsDataType.Boolean: return data.AsBool;
                case fsDataType.Double: return data.AsDouble;
                case fsDataType.Int64: return data.AsInt64;
                case fsDataType.String: return data.AsString;
                case fsDataType.Array:
                    var list = new List<object>();
                    foreach (var item in data.AsList) list.Add(Read(item, typeof(object), null, ref result));
                    return list;
                default:
                    var dict = new Dictionary<string, object>();
                    foreach (var pair in data.AsDictionary) dict[pair.Key] = Read(pair.Value, typeof(object), null, ref result);
                    return dict;
            }
        }

        private static object Scalar(fsData data) => data.Type switch
        {
            fsDataType.Boolean => data.AsBool,
            fsDataType.Double => data.AsDouble,
            fsDataType.Int64 => data.AsInt64,
            fsDataType.String => data.AsString,
            _ => throw new InvalidOperationException($"Expected a value, got {data.Type}."),
        };

        // --- reflection helpers ---------------------------------------------------------------

        private static List<(FieldInfo, string)> GetFields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var fields = new List<(FieldInfo, string)>();
            var names = new HashSet<string>();
            var chain = new List<Type>();
            for (Type current = t; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
                chain.Insert(0, current);

            foreach (Type declaring in chain)
            {
                foreach (var field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Skipping compiler-generated fields drops auto-property backing fields, and
                    // properties are never read, so an auto-property is not written here;
                    // FullSerializer serializes public auto-properties by default.
                    if (field.IsDefined(typeof(CompilerGeneratedAttribute)) || field.IsDefined(typeof(fsIgnoreAttribute)) || field.IsDefined(typeof(NonSerializedAttribute)))
                        continue;
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) || field.FieldType.IsPointer)
                        continue;
                    var property = field.GetCustomAttribute<fsPropertyAttribute>();
                    bool marked = property != null || field.GetCustomAttributes().Any(a => a.GetType().Name == "SerializeField");
                    if (!field.IsPublic && !marked)
                        continue;
                    string name = !string.IsNullOrEmpty(property?.Name) ? property.Name : field.Name;
                    if (names.Add(name))
                        fields.Add((field, name));
                }
            }
            return fields;
        });

        private static bool TryGetDictionaryTypes(Type type, out Type keyType, out Type valueType)
        {
            Type dict = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            if (dict != null && typeof(IDictionary).IsAssignableFrom(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(dict.GetGenericArguments()) : type))
            {
                keyType = dict.GetGenericArguments()[0];
                valueType = dict.GetGenericArguments()[1];
                return true;
            }
            keyType = valueType = null;
            return false;
        }

        private static bool TryGetElementType(Type type, out Type elementType)
        {
            if (type.IsArray)
            {
                elementType = type.GetElementType();
                return true;
            }
            Type enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null && type != typeof(string))
            {
                elementType = enumerable.GetGenericArguments()[0];
                return type.IsInterface || type.GetMethod("Add", new[] { elementType }) != null;
            }
            elementType = null;
            return false;
        }

        private static bool IsKeyText(Type keyType) => keyType == typeof(string) || keyType.IsEnum || keyType.IsPrimitive || keyType == typeof(decimal);

        private static string KeyToText(object key) => key switch
        {
            string s => s,
            IFormattable f => f.ToString(null, Invariant),
            _ => key.ToString(),
        };

        private static object TextToKey(string text, Type keyType)
        {
            if (keyType == typeof(string) || keyType == typeof(object)) return text;
            if (keyType.IsEnum) return Enum.Parse(keyType, text, true);
            return Convert.ChangeType(text, keyType, Invariant);
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, nonPublic: true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static bool IsEngineObject(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
                if (current.FullName == "UnityEngine.Object") return true;
            return false;
        }

        private static string TypeName(Type type) => type.FullName ?? type.Name;

        private static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (typeCache.TryGetValue(name, out Type cached)) return cached;
            Type found = Type.GetType(name, false);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (found != null) break;
                found = assembly.GetType(name, false);
            }
            if (found != null) typeCache[name] = found;
            return found;
        }
    }
}
