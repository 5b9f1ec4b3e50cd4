// Stand-in for UnityEngine.Input (Unity engine, legacy input manager): reads states that the host sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keys, buttons, axes and the mouse as the host sets them (the Set* members below). The states
    /// are taken at the start of each frame (EngineLoop.FrameStarted), so a Down query is true
    /// only in the frame where the state changed. Per-frame values (mouse delta, scroll)
    /// hold for the one frame after they were set.
    /// </summary>
    public static partial class Input
    {
        // Held by the host between frames.
        static readonly HashSet<KeyCode> hostKeys = new HashSet<KeyCode>();
        static readonly HashSet<string> hostButtons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, float> hostAxes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        static Vector2 pendingMouseDelta, pendingScroll;

        // What this frame reads.
        static HashSet<KeyCode> keys = new HashSet<KeyCode>(), lastKeys = new HashSet<KeyCode>();
        static HashSet<string> buttons = new HashSet<string>(StringComparer.OrdinalIgnoreCase), lastButtons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        static Vector2 mouseDelta, scrollDelta;

        static Input()
        {
            EngineLoop.FrameStarted += NextFrame;
        }

        /// <summary>Rolls the host-set state into the frame's state; called when a frame starts.</summary>
        public static void NextFrame()
        {
            var swap = lastKeys; lastKeys = keys; keys = swap; keys.Clear(); keys.UnionWith(hostKeys);
            var swapB = lastButtons; lastButtons = buttons; buttons = swapB; buttons.Clear(); buttons.UnionWith(hostButtons);
            axes.Clear();
            foreach (var kv in hostAxes) axes[kv.Key] = kv.Value;
            mouseDelta = pendingMouseDelta; pendingMouseDelta = Vector2.zero;
            scrollDelta = pendingScroll; pendingScroll = Vector2.zero;
        }

        // ---- host side ----
        public static void SetKey(KeyCode key, bool down) { if (down) hostKeys.Add(key); else hostKeys.Remove(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetButton(string buttonName, bool down) { if (down) hostButtons.Add(buttonName); else hostButtons.Remove(buttonName); }
        public static void SetAxis(string axisName, float value) => hostAxes[axisName] = value;
        /// <summary>Lets an axis go back to what the keys and mouse give.</summary>
        public static void ReleaseAxis(string axisName) => hostAxes.Remove(axisName);
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetMouseDelta(Vector2 delta) => pendingMouseDelta += delta;
        public static void SetScrollDelta(Vector2 delta) => pendingScroll += delta;
        /// <summary>The mouse movement of this frame (also the default of the "Mouse X"/"Mouse Y" axes).</summary>
        public static Vector2 mouseDeltaThisFrame => mouseDelta;

        // ---- game side ----
        /// <summary>Where the pointer is; it starts at the centre of the screen.</summary>
        public static Vector3 mousePosition { get; private set; } = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        public static Vector2 mouseScrollDelta => scrollDelta;

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key) && !lastKeys.Contains(key);

        /// <summary>A button the host set by name; a name that is a KeyCode name ("Mouse0") also reads that key.</summary>
        public static bool GetButton(string buttonName)
            => buttons.Contains(buttonName) || (Enum.TryParse(buttonName, true, out KeyCode key) && keys.Contains(key));

        public static bool anyKey => keys.Count > 0 || buttons.Count > 0;
        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode k in keys) if (!lastKeys.Contains(k)) return true;
                foreach (string b in buttons) if (!lastButtons.Contains(b)) return true;
                return false;
            }
        }

        /// <summary>
        /// An axis the host set; else, for the standard axis names, the value the keys and mouse give
        /// (Horizontal: D/Right minus A/Left, Vertical: W/Up minus S/Down, Mouse X/Y: mouse delta,
        /// Mouse ScrollWheel: scroll delta). Other names read 0.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            if (axes.TryGetValue(axisName, out float v)) return v;
            switch (axisName.ToLowerInvariant())
            {
                case "horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "mouse x": return mouseDelta.x;
                case "mouse y": return mouseDelta.y;
                case "mouse scrollwheel": return scrollDelta.y;
            }
            return 0f;
        }

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
    }
}
