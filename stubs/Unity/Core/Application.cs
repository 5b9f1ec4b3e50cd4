// Stand-in for UnityEngine.Application, RuntimePlatform, PlayerPrefs, Screen, Resolution, DisplayInfo, FullScreenMode, QualitySettings, Cursor, SystemInfo (Unity engine).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, Switch = 32, GameCoreXboxSeries = 36, PS5 = 38
    }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);        }

        private static string Root()
        {
            string root = Environment.GetEnvironmentVariable("ELNEVEL_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnevel");
            return root;
        }
        private static string Folder(string name)
        {
            string path = Path.Combine(Root(), name);
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }
        /// <summary>
        /// Paths are folders under ELNEVEL_ROOT or the user's .elnevel folder, created on every
        /// read, rather than Unity's player data and per-user folders.
        /// </summary>
        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("Persistent");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets").Replace('\\', '/');
        /// <summary>
        /// Fixed values: the stub never reports the editor or a player that is not running.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Elnevel";
        public static string companyName { get; set; } = "Elnevel";
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static void Quit()
        {
            EngineLoop.RequestQuit();   // the frame ends, OnApplicationQuit runs, then the host's loop stops
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        /// <summary>
        /// Only logs the URL; Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static partial class PlayerPrefs
    {
        private static Dictionary<string, string> s_Values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, string> Values()
        {
            if (s_Values != null) return s_Values;
            s_Values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) s_Values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            return s_Values;
        }
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every set rewrites the whole file at once, where Unity keeps changes in memory until
        /// Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { Values()[key] = "i" + value.ToString(CultureInfo.InvariantCulture); Save(); }
        public static void SetFloat(string key, float value) { Values()[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture); Save(); }
        public static void SetString(string key, string value) { Values()[key] = "s" + value; Save(); }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) =>
            Values().TryGetValue(key, out string v) && v.StartsWith("i") && int.TryParse(v.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) =>
            Values().TryGetValue(key, out string v) && v.StartsWith("f") && float.TryParse(v.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) =>
            Values().TryGetValue(key, out string v) && v.StartsWith("s") ? v.Substring(1) : defaultValue;
        public static bool HasKey(string key) => Values().ContainsKey(key);
        public static void DeleteKey(string key) { if (Values().Remove(key)) Save(); }
        public static void DeleteAll() { Values().Clear(); Save(); }
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Values()) lines.Add(Escape(kv.Key) + "\t" + Escape(kv.Value));
            File.WriteAllLines(FilePath, lines);
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public partial struct DisplayInfo
    {
        public ulong handle;
        public int width, height;
        public string name;
    }

    public static partial class Screen
    {
        private static readonly Resolution[] s_Resolutions = MakeResolutions();
        private static Resolution[] MakeResolutions()
        {
            // A fixed list of four 60 Hz resolutions and one 1920 by 1080 display at 96 dpi stands
            // in for the hardware that Unity queries.
            int[,] sizes = { { 1280, 720 }, { 1366, 768 }, { 1600, 900 }, { 1920, 1080 } };
            var list = new Resolution[sizes.GetLength(0)];
            for (int i = 0; i < list.Length; i++)
                list[i] = new Resolution { width = sizes[i, 0], height = sizes[i, 1], refreshRate = 60 };
            return list;
        }
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static Resolution[] resolutions => (Resolution[])s_Resolutions.Clone();
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static DisplayInfo mainWindowDisplayInfo => MainDisplay();
        private static DisplayInfo MainDisplay() => new DisplayInfo
        {
            handle = 1, width = 1920, height = 1080, name = "Display 1"
        };
        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(MainDisplay());
        }
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            // Completes at once and ignores both arguments; Unity moves the window asynchronously.
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // Takes effect at once, where Unity applies the change when the current frame ends.
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static partial class QualitySettings
    {
        private static readonly string[] s_Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static string[] names => (string[])s_Names.Clone();
        private static int s_Level = 3;
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { s_Level = Math.Max(0, Math.Min(index, s_Names.Length - 1)); }
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int pixelLightCount { get; set; } = 4;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public static partial class SystemInfo
    {
        public static int graphicsShaderLevel => 50;
        public static bool supportsComputeShaders => true;
    }
}
