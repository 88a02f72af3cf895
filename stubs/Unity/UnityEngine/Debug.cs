// Stand-in for the Unity engine: Debug writes to standard error with its level; the drawing
// helpers draw nothing.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message, null);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", message, context);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogException(Exception exception) => Write("Exception", exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        private static void Write(string level, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            // The context's name is appended to the text, whereas Unity's console keeps the
            // context object as a link to select it.
            if (context is not null) text += $" [{context.name}]";
            Console.Error.WriteLine($"[{level}] {text}");
        }
    }
}
