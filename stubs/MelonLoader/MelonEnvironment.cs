// Stand-in for MelonLoader.Utils.MelonEnvironment: the game folder's paths (set by the loader's Start).
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string MelonLoaderDirectory => Path.Combine(GameRootDirectory, "MelonLoader");
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
