// Stand-in for UnityEngine's Application (engine): focus and quit go through the stand-in frame loop.
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused => Frame.Focused;
        public static bool runInBackground { get; set; }
        public static string dataPath => Path.Combine(Frame.GameFolder, "Game_Data");
        public static string consoleLogPath => Path.Combine(Frame.GameFolder, "Player.log");
    }
}
