// Stand-in for FullSerializer.fsJsonParser and fsJsonPrinter (FullSerializer JSON library); text work by Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FullSerializer
{
    public static class fsJsonParser
    {
        public static fsResult Parse(string input, out fsData data)
        {
            if (string.IsNullOrEmpty(input))
            {
                data = default;
                return fsResult.Fail("No input");
            }

            try
            {
                using var reader = new JsonTextReader(new StringReader(input))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                };
                JToken token = JToken.ReadFrom(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("Unexpected content after the JSON value.");
                }
                data = FromToken(token);
                return fsResult.Success;
            }
            catch (Exception e)
            {
                data = default;
                return fsResult.Fail(e.Message);
            }
        }

        public static fsData Parse(string input)
        {
            Parse(input, out fsData data).AssertSuccess();
            return data;
        }

        private static fsData FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = fsData.CreateDictionary();
                    foreach (var property in ((JObject)token).Properties())
                        dict.AsDictionary[property.Name] = FromToken(property.Value);
                    return dict;
                case JTokenType.Array:
                    var list = fsData.CreateList();
                    foreach (var item in (JArray)token)
                        list.AsList.Add(FromToken(item));
                    return list;
                case JTokenType.Integer:
                    object v = ((JValue)token).Value;
                    return v is long l ? new fsData(l) : new fsData(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture));
                case JTokenType.Float:
                    return new fsData(Convert.ToDouble(((JValue)token).Value, System.Globalization.CultureInfo.InvariantCulture));
                case JTokenType.Boolean:
                    return new fsData((bool)((JValue)token).Value);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return new fsData();
                default:
                    return new fsData(Convert.ToString(((JValue)token).Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            }
        }
    }

    public static class fsJsonPrinter
    {
        public static string PrettyJson(fsData data) => ToToken(data).ToString(Formatting.Indented);

        public static string CompressedJson(fsData data) => ToToken(data).ToString(Formatting.None);

        private static JToken ToToken(fsData data)
        {
            // A null fsData prints as JSON null here, while FullSerializer's printer reads its
            // Type with no null check and so throws.
            if (data == null) return JValue.CreateNull();
            switch (data.Type)
            {
                case fsDataType.Object:
                    var obj = new JObject();
                    foreach (KeyValuePair<string, fsData> pair in data.AsDictionary)
                        obj.Add(pair.Key, ToToken(pair.Value));
                    return obj;
                case fsDataType.Array:
                    var array = new JArray();
                    foreach (var item in data.AsList)
                        array.Add(ToToken(item));
                    return array;
                case fsDataType.Double: return new JValue(data.AsDouble);
                case fsDataType.Int64: return new JValue(data.AsInt64);
                case fsDataType.Boolean: return new JValue(data.AsBool);
                case fsDataType.String: return new JValue(data.AsString);
                default: return JValue.CreateNull();
            }
        }
    }
}
