// Stand-in for UnityEngine.InputSystem.InputAction (Unity Input System package): reads the host-set mouse and input state.
using System;
using System.Globalization;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    /// <summary>
    /// An action bound to one control path ("&lt;Mouse&gt;/delta", "&lt;Mouse&gt;/position",
    /// "&lt;Mouse&gt;/scroll"), read from the legacy Input stand-in's frame state, with the
    /// scaleVector2(x=..,y=..) and scale(factor=..) processors applied. Reads the default while disabled.
    /// </summary>
    public partial class InputAction
    {
        readonly string binding;
        Vector2 scale = Vector2.one;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.binding = binding ?? "";
            if (!string.IsNullOrEmpty(processors)) ParseProcessors(processors);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            Vector2 v;
            string path = binding.ToLowerInvariant();
            if (path.EndsWith("/delta")) v = Input.mouseDeltaThisFrame;
            else if (path.EndsWith("/position")) v = Input.mousePosition;
            else if (path.EndsWith("/scroll")) v = Input.mouseScrollDelta;
            else v = Vector2.zero;
            v = new Vector2(v.x * scale.x, v.y * scale.y);
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)v;
            if (typeof(TValue) == typeof(Vector3)) return (TValue)(object)(Vector3)v;
            // A float read gives the scaled vector's length in this stub, unlike Unity, which
            // throws when a float is read from a Vector2 control.
            if (typeof(TValue) == typeof(float)) return (TValue)(object)v.magnitude;
            return default;
        }

        void ParseProcessors(string processors)
        {
            foreach (string p in processors.Split(';'))
            {
                int open = p.IndexOf('('), close = p.LastIndexOf(')');
                if (open < 0 || close < open) continue;
                string proc = p.Substring(0, open).Trim();
                foreach (string arg in p.Substring(open + 1, close - open - 1).Split(','))
                {
                    string[] kv = arg.Split('=');
                    if (kv.Length != 2 || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) continue;
                    string key = kv[0].Trim();
                    if (proc == "scaleVector2" && key == "x") scale.x *= f;
                    else if (proc == "scaleVector2" && key == "y") scale.y *= f;
                    else if (proc == "scale" && key == "factor") scale *= f;
                }
            }
        }
    }
}
