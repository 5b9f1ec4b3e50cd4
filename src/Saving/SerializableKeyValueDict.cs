using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Elnevel.Saving
{
    /// <summary>
    /// Typed values stored by key as invariant text, so one key can be read back as another type
    /// when its text parses (a bool is kept as "1" or "0" and reads back as an int too).
    /// </summary>
    [System.Serializable]
    public class SerializableKeyValueDict
    {
        private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

        private Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Saved as parallel arrays in which keys[i] owns values[i].
        /// </summary>
        [System.Serializable]
        private struct StateData
        {
            public string[] keys;
            public string[] values;
        }

        public bool TryGetValue(string key, out string value)
        {
            if (key != null && values.TryGetValue(key, out value))
            {
                return true;
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Any int reads as a bool (non-zero is true), as do "true" and "false".
        /// </summary>
        public bool TryGetValue(string key, out bool value)
        {
            value = false;
            if (!TryGetValue(key, out string text))
            {
                return false;
            }

            if (int.TryParse(text, NumberStyles.Integer, culture, out int intValue))
            {
                value = intValue != 0;
                return true;
            }

            return bool.TryParse(text, out value);
        }

        public bool TryGetValue(string key, out int value)
        {
            value = 0;
            return TryGetValue(key, out string text) && int.TryParse(text, NumberStyles.Integer, culture, out value);
        }

        public bool TryGetValue(string key, out float value)
        {
            value = 0f;
            return TryGetValue(key, out string text) && float.TryParse(text, NumberStyles.Float, culture, out value);
        }

        public bool TryGetValue(string key, out Vector3 value)
        {
            if (TryGetValue(key, out string text) && text.TryParseVector3(culture, out value))
            {
                return true;
            }

            value = Vector3.zero;
            return false;
        }

        public void SetValue(string key, string value)
        {
            values[key] = value ?? string.Empty;
        }

        public void SetValue(string key, bool value)
        {
            values[key] = value ? "1" : "0";
        }

        public void SetValue(string key, int value)
        {
            values[key] = value.ToString(culture);
        }

        public void SetValue(string key, float value)
        {
            values[key] = value.ToString("R", culture);
        }

        public void SetValue(string key, Vector3 value)
        {
            values[key] = string.Format(culture, "({0:R},{1:R},{2:R})", value.x, value.y, value.z);
        }

        public object SaveData()
        {
            var data = new StateData();
            data.keys = new string[values.Count];
            data.values = new string[values.Count];

            int i = 0;
            foreach (var pair in values)
            {
                data.keys[i] = pair.Key;
                data.values[i] = pair.Value;
                i++;
            }

            return data;
        }

        /// <summary>
        /// Replaces every value with the saved ones; null data leaves the dictionary empty.
        /// </summary>
        public void LoadData(object dataIn)
        {
            values.Clear();

            if (dataIn == null)
            {
                return;
            }

            var load = (StateData)dataIn;

            if (load.keys != null && load.values != null)
            {
                int count = Mathf.Min(load.keys.Length, load.values.Length);
                for (int i = 0; i < count; i++)
                {
                    values[load.keys[i]] = load.values[i];
                }
            }
        }

        public void Clear()
        {
            values.Clear();
        }
    }
}
