// Stand-in for FullSerializer.fsData (FullSerializer JSON library): a JSON value tree.
using System;
using System.Collections.Generic;

namespace FullSerializer
{
    public enum fsDataType { Array, Object, Double, Int64, Boolean, String, Null }

    /// <summary>One JSON value: null, bool, double, long, string, list or string-keyed dictionary.</summary>
    public sealed class fsData
    {
        private object value;

        public fsData() { value = null; }
        public fsData(bool boolean) { value = boolean; }
        public fsData(double f) { value = f; }
        public fsData(long i) { value = i; }
        public fsData(string str) { value = str; }
        public fsData(Dictionary<string, fsData> dict) { value = dict; }
        public fsData(List<fsData> list) { value = list; }

        public static fsData Null => new fsData();
        public static fsData CreateDictionary() => new fsData(new Dictionary<string, fsData>(StringComparer.Ordinal));
        public static fsData CreateList() => new fsData(new List<fsData>());

        public fsDataType Type => value switch
        {
            null => fsDataType.Null,
            bool => fsDataType.Boolean,
            double => fsDataType.Double,
            long => fsDataType.Int64,
            string => fsDataType.String,
            List<fsData> => fsDataType.Array,
            _ => fsDataType.Object,
        };

        public bool IsNull => value == null;
        public bool IsBool => value is bool;
        public bool IsDouble => value is double;
        public bool IsInt64 => value is long;
        public bool IsString => value is string;
        public bool IsList => value is List<fsData>;
        public bool IsDictionary => value is Dictionary<string, fsData>;

        public bool AsBool => Cast<bool>();
        public double AsDouble => Cast<double>();
        public long AsInt64 => Cast<long>();
        public string AsString => Cast<string>();
        public List<fsData> AsList => Cast<List<fsData>>();
        public Dictionary<string, fsData> AsDictionary => Cast<Dictionary<string, fsData>>();

        private T Cast<T>()
        {
            if (value is T t) return t;
            throw new InvalidCastException($"Unable to cast <{this}> (with type = {Type}) to type {typeof(T)}");
        }

        public override string ToString() => fsJsonPrinter.CompressedJson(this);

        /// <summary>
        /// Equality compares the compact JSON text, so two dictionaries holding the same entries
        /// added in a different order are unequal here, unlike FullSerializer, which compares
        /// dictionary entries by key.
        /// </summary>
        public override bool Equals(object obj) => obj is fsData other && fsJsonPrinter.CompressedJson(this) == fsJsonPrinter.CompressedJson(other);
        public override int GetHashCode() => fsJsonPrinter.CompressedJson(this).GetHashCode();
    }
}
