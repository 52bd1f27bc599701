// Stand-in for UnityEngine's Application (engine): focus and quit go through the stand-in frame loop.
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused => Frame.Focused;
        public static bool runInBackground { get; set; }
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => Path.Combine(Frame.GameFolder, "Game_Data");
        public static string persistentDataPath => Path.Combine(Frame.GameFolder, "UserData");
        public static string consoleLogPath => Path.Combine(Frame.GameFolder, "Player.log");
        public static string version => "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static void Quit() => Frame.QuitRequested = true;
        public static void Quit(int exitCode) => Frame.QuitRequested = true;
    }
}
