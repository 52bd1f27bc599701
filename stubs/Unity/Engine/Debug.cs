// Stand-in for UnityEngine's Debug (engine): log lines go to standard error and to the player log (Application.consoleLogPath, started fresh each run).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        static bool started;

        static void Write(string line)
        {
            Console.Error.WriteLine(line);
            if (string.IsNullOrEmpty(StandIn.Frame.GameFolder)) return;
            try
            {
                if (!started) { started = true; File.WriteAllText(Application.consoleLogPath, ""); }
                File.AppendAllText(Application.consoleLogPath, line + "\n");
            }
            catch (IOException) { }
        }

        public static void Log(object message) => Write(Convert.ToString(message));
        public static void LogException(Exception e) => Write(e.ToString());
    }
}
