// Stand-in for UnityEngine.Debug, LogType and UnityEngine.Assertions (Unity engine).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        /// <summary>
        /// Fixed at true here. Unity gives true only in the editor and in development builds, and
        /// false in release players.
        /// </summary>
        public static bool isDebugBuild => true;

        /// <summary>
        /// The context object is ignored here. In Unity it links the console entry to that object
        /// and highlights it when the entry is selected.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message is string s ? s : message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(text);
            Application.RaiseLog(text, type == LogType.Exception ? message is Exception e ? e.StackTrace ?? "" : "" : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void LogAssertion(object message, Object context) => Write(LogType.Assert, message, context);

        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message, context); }
        public static void Assert(bool condition, Object context) { if (!condition) LogAssertion("Assertion failed", context); }

        /// <summary>
        /// These draw nothing here. In Unity they draw lines in the Scene view, and Break pauses
        /// the editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>Declares the namespace that src/ imports (no member of it is called).</summary>
    public static partial class Assert { }
}
