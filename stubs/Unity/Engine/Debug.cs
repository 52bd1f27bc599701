// Stand-in for UnityEngine's Debug (engine): log lines go to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c = default, float duration = 0f) { }
    }
}
