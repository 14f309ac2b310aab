// Stand-in for Unity's UnityEngine.Debug: writes logs to the console.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static partial class Debug
    {
        /// <summary>
        /// Always true here; Unity gives false in a non-development player build.
        /// </summary>
        public static bool isDebugBuild => true;

        public static event Action<string, string, LogType> LogMessageReceived;

        /// <summary>
        /// The context is ignored here; Unity uses it to select the object when the message is
        /// clicked in the editor.
        /// </summary>
        static void Write(LogType type, object message, Object context = null)
        {
            var text = message?.ToString() ?? "Null";
            var line = type == LogType.Log ? text : $"{type}: {text}";
            if (type == LogType.Log || type == LogType.Warning)
                Console.Out.WriteLine(line);
            else
                Console.Error.WriteLine(line);
            LogMessageReceived?.Invoke(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);

        public static void Assert(bool condition)
        {
            if (!condition)
                Write(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
                Write(LogType.Assert, message);
        }

        public static void Assert(bool condition, object message, Object context)
        {
            if (!condition)
                Write(LogType.Assert, message, context);
        }

        public static void AssertFormat(bool condition, string format, params object[] args)
        {
            if (!condition)
                Write(LogType.Assert, string.Format(format, args));
        }

        /// <summary>
        /// Does nothing here; in the Unity editor it pauses play.
        /// </summary>
        public static void Break()
        {
        }

        /// <summary>
        /// Draws nothing here; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f)
        {
        }
    }
}
